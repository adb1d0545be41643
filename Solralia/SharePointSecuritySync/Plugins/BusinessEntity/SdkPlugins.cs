namespace Solralia.SharePointSecuritySync.Plugins.BusinessEntity
{
    public class SdkPlugins
    {
        /// <summary>
        /// Values match the platform's pipeline stage numbers, so they can be written to a step
        /// registration unchanged.
        /// </summary>
        public enum Stage
        {
            PreOperation = 20, PostOperation = 40
        }
        /// <summary>
        /// Provides the task execution modes.
        /// </summary>
        public enum Mode
        {
            Synchronous = 0, Asynchronous = 1
        }

        /// <summary>
        /// Provides the plug-in invocation source options.
        /// </summary>
        public enum InvocationSource
        {
            Parent = 0, Child = 1
        }

        /// <summary>
        /// Provides the PluginStepImage type options.
        /// </summary>
        public enum ImageType
        {
            /// <summary>
            /// Numbers follow the platform's step image type values.
            /// </summary>
            PreImage = 0, PostImage = 1, Both = 2
        }
    }
}
