// Under Mono, ConfigurationManager.RefreshSection does nothing: the connection the tool saves to its app.config (and
// reads back at once, to sign in with it) would be read only at the next start. This gives RefreshSection its .NET
// meaning there: the next read of a section opens the configuration file again.
using System;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;

namespace BatchProcessingTool
{
    public class RefreshedConfigurationSystem : IInternalConfigSystem
    {
        private static readonly Type ClientConfigurationSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
        private IInternalConfigSystem current = NewConfigurationSystem();

        /// <summary>Installs itself as the process's configuration system, on Mono only.</summary>
        public static void Install()
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new RefreshedConfigurationSystem() });
            }
        }

        private static IInternalConfigSystem NewConfigurationSystem()
        {
            return (IInternalConfigSystem)Activator.CreateInstance(ClientConfigurationSystem, true);
        }

        public object GetSection(string configKey)
        {
            return current.GetSection(configKey);
        }

        public void RefreshConfig(string sectionName)
        {
            current = NewConfigurationSystem();
        }

        public bool SupportsUserConfig
        {
            get { return false; }
        }
    }
}
