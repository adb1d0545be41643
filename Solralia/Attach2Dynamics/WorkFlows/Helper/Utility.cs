using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Text;

namespace Solralia.Attach2Dynamics.WorkFlows.Helper
{
    /// <summary>
    /// The workflows' utility methods. They are the Attach2Dynamics SharePoint library's (003's Utility, which a
    /// WorkflowConfig reaches as its Config), in the form the workflows call them.
    /// </summary>
    internal static class Utility
    {
        /// <summary>'lorleza_connectortype' values the workflows compare with.</summary>
        internal enum ConnectorType
        {
            SharePoint = (int)BusinessEntity.ConnectorType.SharePoint
        }

        #region Public Member functions

        internal static string RemoveTrailingSlash(string value, WorkflowConfig config)
        {
            StringBuilder traceLog = new StringBuilder();
            return SharePoint.Helper.Utility.RemoveTrailingSlash(value, config, ref traceLog);
        }

        internal static string RemoveStartingSlash(string value, WorkflowConfig config)
        {
            StringBuilder traceLog = new StringBuilder();
            return SharePoint.Helper.Utility.RemoveStartingSlash(value, config, ref traceLog);
        }

        internal static string[] CreateFolderTrail(string folderPath, WorkflowConfig config)
        {
            StringBuilder traceLog = new StringBuilder();
            return SharePoint.Helper.Utility.CreateFolderTrail(folderPath, config, ref traceLog);
        }

        /// <summary>
        /// Replaces the characters SharePoint refuses in a folder name with '-'; a file name gets its extension's dot
        /// back (the last '-'), as the plug-ins' Utility does.
        /// </summary>
        internal static string RemoveSpecialCharacters(string value, WorkflowConfig config, bool isFileName)
        {
            string methodName = "RemoveSpecialCharacters";
            StringBuilder traceLog = new StringBuilder();
            string beautifiedValue = SharePoint.Helper.Utility.RemoveSpecialCharacters(value, config, ref traceLog);

            try
            {
                int index = beautifiedValue.LastIndexOf("-");
                if (isFileName && index >= 0)
                {
                    beautifiedValue = beautifiedValue.Substring(0, index) + "." + beautifiedValue.Substring(index + 1);
                    config.Tracing.Trace(string.Format("{0}: File Name: {1}", methodName, beautifiedValue));
                }
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            return beautifiedValue;
        }

        internal static List<string> GetLicenseRecords(WorkflowConfig config)
        {
            return SharePoint.Helper.Utility.GetLicenseRecords(config);
        }

        internal static string ReadLicenseRecord(WorkflowConfig config)
        {
            return SharePoint.Helper.Utility.ReadLicenseRecord(config);
        }

        /// <summary>Keeps the refreshed tokens of a connection detail, encrypted, as the plug-ins' Utility does.</summary>
        internal static void UpdateConnectionDetailsRecord(Guid connectionDetailsId, string accessToken, string refreshToken, WorkflowConfig config)
        {
            string methodName = "UpdateConnectionDetailsRecord";
            Encryption crypto = new Encryption();
            try
            {
                config.Tracing.Trace(string.Format("Function inside {0}.", methodName));
                Entity connectionDetail = new Entity("lorleza_connectiondetail");
                connectionDetail.Id = connectionDetailsId;
                connectionDetail["lorleza_accesstoken"] = crypto.EncryptKey(accessToken);
                connectionDetail["lorleza_refreshtoken"] = crypto.EncryptKey(refreshToken);
                config.Service.Update(connectionDetail);
                config.Tracing.Trace("connectiondetail record is updated.");
            }
            catch (InvalidPluginExecutionException ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from: {0}.", methodName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }

        #endregion Public Member functions
    }

    /// <summary>'lorleza_attachmentaction' of a bulk migration job (and 'lorleza_automoveattachments' of an entity configuration).</summary>
    public enum AttachmentAction
    {
        KeepAttachments = 1,

        DeleteAttachments = 2
    }
}
