using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Solralia.SharePointSecuritySync.Plugins.Helper
{
	#region Entities

	#region Global

	#region SdkMessageProcessingStep

	/// <summary>
	/// 'SdkMessageProcessingStepState'.<br />
	/// </summary>
    [DataContract]
    [GeneratedCode("CrmSvcUtil", "5.0.9688.1046")]
    public enum SdkMessageProcessingStepState
    {
        
        [EnumMember]
		Enabled = 0,
        
        [EnumMember]
		Disabled = 1,
    }

	#endregion

	#endregion

	#endregion
}
