/*
 * Supplies the export activity with organization-service helpers: fetching one record with all its
 * columns, listing the users who belong to a team, filling a file-name template with that record's
 * values, and attaching a Word or PDF document to an email. FormatFileName reads its values from
 * the first entity of the collection RetrieveSelectedRecord returns, so the record must be fetched
 * before the name is formatted. The two retrieval methods and FormatFileName swallow errors and
 * hand back an empty collection or the name as far as it got, while addattachments rethrows every
 * exception to its caller.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Activities;
using System.Security;
using System.ServiceModel;

namespace Solralia.Click2Export.ExportWord
{
    /// <summary>
    /// Retrieves the selected Records from the CRM System and converts the Word Templates with the Record Values into PDF format.
    /// </summary>     
    public partial class ExportWord2PDF : CodeActivity
    {

        /// <summary>
        /// Adds the attachments to created Email
        /// </summary>
        /// <param name="emailId">The Guid of Email</param>
        /// <param name="service">Organization Service</param>
        /// <param name="subject">The Subject of Attachment</param>
        /// <param name="name">The File Name of Attachment</param>
        /// <param name="base64Doc">The Base64 string value of Word/PDF Template</param>
        /// <param name="fileFormat">The Format of Word/PDF Template</param>
        private void addattachments(System.Guid emailId, IOrganizationService service, object subject, string name, string base64Doc, string fileFormat)
        {
            string strFunctionName = "addattachments";
            try
            {
                // Each call creates one attachment record, storing the document as the base64 text
                // it was given, with no conversion here.
                Entity objAttachment = new Entity("activitymimeattachment");
                objAttachment["subject"] = subject;
                string strFileName = Convert.ToString(name);
                objAttachment["body"] = base64Doc;
                // The format test ignores case, so "Word" or "WORD" yields a .docx, and every
                // other value falls through to PDF. A null format throws here and is passed on by
                // the catches below.
                if (fileFormat.ToLower() == "word")
                {
                    objAttachment["mimetype"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    // The extension is appended to the given name, so "Invoice_42" becomes
                    // "Invoice_42.docx".
                    objAttachment["filename"] = strFileName + ".docx";
                }
                else
                {
                    objAttachment["mimetype"] = "application/pdf";
                    objAttachment["filename"] = strFileName + ".pdf";
                }
                // objectid and objecttypecode together tie the attachment to the email identified
                // by emailId.
                objAttachment["objectid"] = new EntityReference("email", emailId);
                objAttachment["objecttypecode"] = "email";
                service.Create(objAttachment);
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                // Both handlers rethrow with the original stack trace, so service faults and any
                // other error reach the caller unchanged.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Retreives the Selected Records
        /// </summary>
        /// <param name="tracing">The Tracing Service</param>
        /// <param name="service">Organization Service</param>
        /// <param name="recordId">The Guid of Selected Records</param>
        /// <param name="entityName">The Logical Name of Records</param>
        /// <returns>All Values of Selected Records</returns>
        public EntityCollection RetrieveSelectedRecord(ITracingService tracing, IOrganizationService service, Guid recordId, string entityName)
        {
            string strFunctionName = "RetrieveSelectedRecord";
            // Created before the try so that a failed query returns an empty collection rather
            // than null; callers should check Entities.Count before indexing.
            EntityCollection allAttributesCollection = new EntityCollection();
            try
            {
                // The key column is taken to be the logical name plus "id", so "contact" gives
                // "contactid".
                string recordGuidName = entityName + "id";
                // count='1' caps the result at one row. Names are XML-escaped so a quote cannot
                // break the attribute, and the Guid is written in its standard hyphenated form.
                string fetchRecordQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' count = '1'>
                                      <entity name='" + SecurityElement.Escape(entityName) + @"'>
                                        <all-attributes />
                                       <filter type='and' >
                                         <condition attribute='" + SecurityElement.Escape(recordGuidName) + @"' operator='eq' value='" + recordId + @"' />
                                       </filter >
                                     </entity>
                                   </fetch>";

                allAttributesCollection = service.RetrieveMultiple(new FetchExpression(fetchRecordQuery));
            }
            catch (FaultException<OrganizationServiceFault>)
            {
            }
            catch (Exception)
            {
            }
            // Holds either the query result or the empty collection when any exception was caught.
            return allAttributesCollection;
        }

        /// <summary>
        /// Retreives the Assogned Team members based on Team Guid
        /// </summary>
        /// <param name="tracing">The Tracing Service</param>
        /// <param name="service">Organization Service</param>
        /// <param name="entityGuid">Team Guid</param>
        /// <returns>The Assogned Team member Details</returns>
        public EntityCollection RetrieveTeamData(ITracingService tracing, IOrganizationService service, string entityGuid)
        {
            string strFunctionName = "RetrieveSelectedRecord";
            // Starts empty so that a failed query yields a collection with no members rather than
            // null.
            EntityCollection allAttributesCollection = new EntityCollection();
            try
            {
                // Walks from systemuser through teammembership to team, keeping users whose
                // membership points at the given team. distinct drops duplicate users, and rows
                // come sorted by full name ascending. The team id is escaped and wrapped in braces
                // here, so it is expected without them.
                string fetchTeamUserQuery = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                                        <entity name='systemuser'>
                                                            <attribute name='fullname' />
                                                            <attribute name='businessunitid' />
                                                            <attribute name='positionid' />
                                                            <attribute name='systemuserid' />
                                                            <order attribute='fullname' descending='false' />
                                                            <link-entity name='teammembership' from='systemuserid' to='systemuserid' visible='false' intersect='true'>
                                                                <link-entity name='team' from='teamid' to='teamid' alias='af'>
                                                                    <filter type='and'>
                                                                        <condition attribute='teamid' operator='eq' uitype='team' value='{" + SecurityElement.Escape(entityGuid) + @"}' />
                                                                    </filter>
                                                                </link-entity>
                                                            </link-entity>
                                                        </entity>
                                                    </fetch>";

                allAttributesCollection = service.RetrieveMultiple(new FetchExpression(fetchTeamUserQuery));
            }
            catch (FaultException<OrganizationServiceFault>)
            {
            }
            catch (Exception)
            {
            }
            return allAttributesCollection;
        }

        /// <summary>
        /// Gives new file name to our files
        /// </summary>
        /// <param name="tracing">The Tracing Service</param>
        /// <param name="service">Organization Service</param>
        /// <param name="fileName">The Datta that are provided in File Name for eavluation</param>
        /// <param name="allAttributesCollection">The Values of a Record</param>
        /// <returns>File Name Custom Value</returns>
        public String FormatFileName(ITracingService tracing, IOrganizationService service, string fileName, EntityCollection allAttributesCollection)
        {
            string strFunctionName = "Click2Export.ExportReport.CreateNotes";
            string keyValue = string.Empty;
            string attribut = string.Empty;
            string Output = string.Empty;
            // Starts as the template itself, so a name with no placeholders, or a failure
            // part-way, returns whatever replacement has been done.
            string newFileName = fileName;
            try
            {
                tracing.Trace("FormatFileName   ");
                // Only names containing "{" are processed; any other template is returned
                // unchanged.
                if (fileName.Contains("{"))
                {
                    // For "Quote_{name}_{number}" the split gives "Quote_", "name}_" and
                    // "number}". The first pass takes segment 1 rather than the leading text, so
                    // segment 1 is read twice, the second time finding nothing left to replace.
                    for (int i = 0; i < fileName.Split('{').Length; i++)
                    {
                        if (i == 0)
                            keyValue = fileName.Split('{')[i + 1];
                        else
                            keyValue = fileName.Split('{')[i];

                        // Each segment begins right after a "{", so start is 0 and the name runs
                        // up to "}": in "name}_" linkIndex is 4 and attribut is "name". A segment
                        // without "}" gives a negative length, Substring throws, and the generic
                        // catch ends the loop.
                        var linkIndex = keyValue.IndexOf("}");
                        var start = keyValue.IndexOf("{") + 1;
                        var length = linkIndex - start;
                        attribut = keyValue.Substring(start, length);

                        // Values come from the first retrieved entity only. A missing or null
                        // column becomes an empty string, and an empty collection throws, stopping
                        // further replacement.
                        Output = (allAttributesCollection.Entities[0].Contains(attribut) && allAttributesCollection.Entities[0][attribut] != null) ? allAttributesCollection.Entities[0][attribut].ToString() : string.Empty;
                        // When the value's text is the EntityReference type name, the lookup's
                        // display Name is used instead, which may itself be null.
                        if (Output == "Microsoft.Xrm.Sdk.EntityReference")
                        {
                            var lookupGuid = (EntityReference)allAttributesCollection.Entities[0][attribut];
                            Output = lookupGuid.Name;
                        }
                        // Replace swaps every occurrence of this placeholder at once, so a
                        // repeated placeholder is filled in a single pass.
                        newFileName = newFileName.Replace("{" + attribut + "}", Output);

                        tracing.Trace("FormatFileName New file name    " + newFileName);
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                tracing.Trace("Exited From: " + strFunctionName);
            }
            catch (InvalidWorkflowException)
            {
                tracing.Trace("Exited From: " + strFunctionName);
            }
            catch (Exception)
            {
                // Errors are only traced here, not rethrown, so the caller still receives the name
                // as built up to the failure.
                tracing.Trace("Exited From: " + strFunctionName);
            }
            return newFileName;
        }


      }

    }
