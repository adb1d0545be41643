/*
 * Writes two kinds of CRM records through the organization service held in a Config: error-log
 * rows and SharePoint document locations. Each method builds an Entity attribute by attribute,
 * adds optional fields only when their inputs are filled in, and calls Config.Service.Create once.
 * Progress goes to Config.Tracing, and CreateDocumentLibrary also appends it to a caller-owned
 * StringBuilder so the caller keeps its own copy of the trace. Every failure is traced and
 * rethrown as InvalidPluginExecutionException, so callers only ever catch one exception type.
 */
using System;
using System.ServiceModel;
using System.Text;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Solralia.Attach2Dynamics.SharePoint.BusinessEntity;

namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    /// <summary>
    /// Holds no state; every method works only through the Config passed to it.
    /// </summary>
    internal static class CRMService
    {
        #region  Error Log
        /// <summary>
        /// Creates one lorleza_errorlog record; the new id is traced but not returned. Optional
        /// inputs are skipped when entityConfigId is Guid.Empty, recordId or recordURL is "",
        /// fileDetail is blank, source is 0 or executeAction is "".
        /// </summary>
        internal static void CreateErrorLog(string trace,string error,string recordURL,string recordId,Guid entityConfigId,string fileDetail, Config config,int source = 0,string executeAction = "")
        {
            string functionName = "CreateErrorLog";
            Entity _errorLogEntity = null;
            Guid logCreated = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.",functionName));
                _errorLogEntity = new Entity("lorleza_errorlog");
                _errorLogEntity.Attributes.Add("lorleza_tracelog", trace);
                _errorLogEntity.Attributes.Add("lorleza_error", error);
                if (entityConfigId != Guid.Empty)
                    _errorLogEntity.Attributes.Add("lorleza_entityconfiguration",new EntityReference("lorleza_entityconfiguration",entityConfigId));
                // Braces are stripped, so "{abc}" is stored as "abc"; the same stripped value also
                // becomes the record name below.
                if (recordId != "")
                    _errorLogEntity.Attributes.Add("lorleza_recordid", recordId.Replace("{",string.Empty).Replace("}",string.Empty));
                if (recordURL != "")
                    _errorLogEntity.Attributes.Add("lorleza_recordurl",recordURL);
                if (recordId != "")
                    _errorLogEntity.Attributes.Add("lorleza_name", recordId.Replace("{",string.Empty).Replace("}",string.Empty));
                // Only the file name and path from the deserialized detail go into the log.
                if (!string.IsNullOrEmpty(fileDetail) && !string.IsNullOrWhiteSpace(fileDetail))
                {
                    var fileDet = fileDetail.Deserialize<FileDetail>();
                    fileDet.base64 = string.Empty;
                    _errorLogEntity.Attributes.Add("lorleza_filename",fileDet.file_name);
                    _errorLogEntity.Attributes.Add("lorleza_filepath",fileDet.path);
                }
                // Zero means no source, so the option set is left unset rather than set to 0.
                if (source != 0)
                {
                    _errorLogEntity.Attributes.Add("lorleza_source",new OptionSetValue(source));
                }
                if(executeAction != "")
                {
                    // executeAction must be a Guid string; anything else makes new Guid throw
                    // FormatException, which the last catch rethrows as
                    // InvalidPluginExecutionException.
                    _errorLogEntity.Attributes.Add("lorleza_executeaction",new EntityReference("lorleza_executeaction",new Guid(executeAction)));
                }
                config.Tracing.Trace(string.Format("{0}: Before Create.",functionName));
                logCreated = config.Service.Create(_errorLogEntity);
                config.Tracing.Trace(string.Format("{0}: Successfully Created: {1}", functionName, logCreated));
            }
            catch (InvalidPluginExecutionException ex)
            {
                // The inner exception's message is preferred: a failure whose InnerException reads
                // "X" is rethrown with "X", otherwise with its own message. The original type and
                // stack trace are not carried over.
                config.Tracing.Trace(string.Format("Exited from {0}. InvalidPluginExecutionException Error: {1}",functionName,(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message)));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}. FaultException Error: {1}",functionName,(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message)));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("Exited from {0}. Exception Error: {1}",functionName,(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message)));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
        }
        #endregion

        #region  Create DocumentLibrary
        /// <summary>
        /// Creates a sharepointdocumentlocation under sharepointSite and returns its id.
        /// relativePath serves both as the display name and as the relative URL, and regarding,
        /// when given, links the location to a record. Guid.Empty never reaches the caller, because
        /// every failure throws instead.
        /// </summary>
        internal static Guid CreateDocumentLibrary(EntityReference sharepointSite ,string relativePath ,Config config,ref StringBuilder traceLog, bool shouldBeLower = true, EntityReference regarding = null)
        {
            string functionName = "CreateDocumentLibrary";
            Entity _sharepointLocationEntity = null;
            Guid sharepointLocationId = Guid.Empty;
            try
            {
                config.Tracing.Trace(string.Format("Inside {0}.",functionName));
                traceLog.AppendLine(string.Format("Inside {0}.",functionName));
                config.Tracing.Trace(string.Format("{0}: Relative Path: {1}.",functionName,relativePath));
                traceLog.AppendLine(string.Format("{0}: Relative Path: {1}.",functionName,relativePath));
                config.Tracing.Trace(string.Format("{0}: Regarding: {1}.",functionName,regarding));
                _sharepointLocationEntity = new Entity("sharepointdocumentlocation");

                _sharepointLocationEntity.Attributes.Add("name",relativePath);
                _sharepointLocationEntity.Attributes.Add("parentsiteorlocation", sharepointSite);
                // With shouldBeLower left true, a path "Account Docs" keeps "Account Docs" as the
                // name but gets "account docs" as the relative URL.
                _sharepointLocationEntity.Attributes.Add("relativeurl",shouldBeLower ? relativePath.ToLower() : relativePath);
                _sharepointLocationEntity.Attributes.Add("locationtype", new OptionSetValue(0));

                // Without a regarding record the location is created unlinked.
                if(regarding != null)
                {
                    config.Tracing.Trace(string.Format("{0}: Regarding Id: {1}",functionName,regarding.Id));
                    config.Tracing.Trace(string.Format("{0}: Regarding Logical Name: {1}",functionName,regarding.LogicalName));
                    _sharepointLocationEntity.Attributes.Add("regardingobjectid", regarding);
                }
                config.Tracing.Trace(string.Format("{0}: Before Create.",functionName));
                traceLog.AppendLine(string.Format("{0}: Before Create.",functionName));
                sharepointLocationId = config.Service.Create(_sharepointLocationEntity);
                config.Tracing.Trace(string.Format("{0}: Document Library Id: {1}.", functionName, sharepointLocationId));
                traceLog.AppendLine(string.Format("{0}: Document Library Id: {1}.", functionName, sharepointLocationId));
            }
            catch (InvalidPluginExecutionException ex)
            {
                // Failures are written only to Tracing, not to traceLog, so the caller's log stops
                // at the last step reached.
                config.Tracing.Trace(string.Format("{0}.", functionName + ex.Message));
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                config.Tracing.Trace(string.Format("{0}.", functionName +  ex.Message));
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            catch (Exception ex)
            {
                config.Tracing.Trace(string.Format("{0}.", functionName + ex.Message));
                config.Tracing.Trace(string.Format("Exited from {0}.", functionName));
                throw new InvalidPluginExecutionException(ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : ex.Message);
            }
            // Reached only after Create succeeds, so the id is always the new record's.
            return sharepointLocationId;
        }
        #endregion
    }
}
