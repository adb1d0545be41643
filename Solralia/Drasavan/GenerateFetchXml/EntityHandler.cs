/*
 * Generates FetchXML queries for map and dashboard configuration records as a Dataverse plug-in on
 * Create and Update. Execute takes the Create target, or the Update post-image, resolves the
 * entity named in lorleza_entityname through metadata, and rejects a second map record for the
 * same entity. It then prunes the tooltip, aggregate and title-attribute lists of attributes the
 * entity lacks, and for maps without a link attribute collects configured fields whose references
 * do not resolve. CreateFetchXml picks a builder by link type, or takes the user query for
 * dashboard records, and writes the query, link query and labels back. The thread-static fields
 * carry the validation results to CreateFetchXml within one call, so Execute resets them first.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;

namespace Solralia.Drasavan.GenerateFetchXml
{
    /// <summary>
    /// Per-call state lives in thread-static fields. Concurrent calls on different threads each see
    /// their own copies, while the later steps of one call see what its earlier steps wrote.
    /// </summary>
    public class EntityHandler : IPlugin
    {
        /// <summary>
        /// Tooltip text after validateEntityMapFields has cut out items naming missing attributes.
        /// CreateFetchXml writes it back only on Update of records other than
        /// lorleza_dashboarddetails. The initializer runs only on the thread that first touches the
        /// type, so Execute resets this field before use.
        /// </summary>
        [ThreadStatic] static string toolTip = string.Empty;
        /// <summary>
        /// Same role as toolTip, for the lorleza_aggregatefield list.
        /// </summary>
        [ThreadStatic] static string aggCard = string.Empty;
        /// <summary>
        /// Same role as toolTip, for the lorleza_titleattributes list.
        /// </summary>
        [ThreadStatic] static string hover = string.Empty;
        /// <summary>
        /// Field names, not their values, whose referenced attribute or relationship could not be
        /// found. validateEntityFields fills it, and on Update each listed field is set to an empty
        /// string on the record written back.
        /// </summary>
        [ThreadStatic] static List<string> lnkremovedField = new List<string>();
        /// <summary>
        /// Resolves the working record, runs the duplicate and field checks, then hands over to
        /// CreateFetchXml. Every exception leaves as InvalidPluginExecutionException, which makes
        /// the platform cancel the operation and show the message.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // All four shared fields are reset first because thread-static values survive between
            // calls on the same thread. Without this, removed fields or a pruned tooltip from an
            // earlier record would be written onto this one.
            toolTip = string.Empty;
            aggCard = string.Empty;
            hover = string.Empty;
            lnkremovedField = new List<string>();
            Guid myMapID = Guid.Empty;
            Entity targetEntity = null;
            string entityName = string.Empty;
            string viewDisplayName = string.Empty;
            string newEntityName = string.Empty;
            RetrieveEntityResponse entityResponse = null;
            EntityCollection entityMapRecords = null;

            try
            {
                var tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
                tracer.Trace("Start");
                var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service acts as the user who triggered the operation, so metadata reads, the
                // duplicate query and the final Update run under that user's permissions.
                var service = serviceFactory.CreateOrganizationService(context.UserId);

                // Ends without error when the call is nested more than two levels deep. The
                // service.Update issued from CreateFetchXml on Update can start such a nested run.
                if (context.Depth > 2)
                {
                    return;
                }

                // On Create the working record is the Target object itself, and CreateFetchXml
                // later sets attributes on this same object.
                if (context.MessageName.ToUpper() == "CREATE")
                {
                    tracer.Trace("MessageName: " + context.MessageName);
                    if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                    {
                        targetEntity = (Entity)context.InputParameters["Target"];
                    }
                }

                // On Update the working record is the image registered as PostImage, so columns
                // not in the update request can still be read. Without that image, or for any
                // other message, targetEntity stays null and nothing happens.
                if (context.MessageName.ToUpper() == "UPDATE")
                {
                    tracer.Trace("MessageName: " + context.MessageName);
                    if (context.PostEntityImages.Contains("PostImage"))
                    {
                        targetEntity = (Entity)context.PostEntityImages["PostImage"];
                    }
                }

                //Fetch the EntityName of the Target record
                if (targetEntity != null && targetEntity.Attributes.Contains("lorleza_entityname") && targetEntity.Attributes["lorleza_entityname"].ToString() != null)
                {
                    // Lowercased and trimmed so the metadata lookup, the duplicate query and the
                    // value CreateFetchXml writes back all use one form; for example " Account "
                    // becomes "account".
                    entityName = targetEntity.Attributes["lorleza_entityname"].ToString().ToLower().Trim();
                    tracer.Trace("Entity Name: " + entityName);
                }

                // A record without an entity name passes through untouched: no checks and no query
                // generation run.
                if (targetEntity != null)
                {
                    tracer.Trace("Found entity:" + targetEntity.LogicalName);
                    if (!string.IsNullOrEmpty(entityName))
                    {
                        // RetrieveEntity turns any failure, such as an unknown name, into an error
                        // saying the entity does not exist, which stops the save.
                        entityResponse = RetrieveEntity(entityName, service);
                        if (entityResponse != null)
                        {
                            tracer.Trace("Found entityResponse");

                            // The first localized label becomes lorleza_displayname. An entity
                            // with no labels throws here, and the outer catch turns that into a
                            // plug-in error. Because of this read, getJsonString later always has
                            // at least one label.
                            var entityDisplayName = ((LocalizedLabel)entityResponse.EntityMetadata.DisplayName.LocalizedLabels[0]).Label.ToString();

                            // On Create of a map record, any existing lorleza_entitymap with the
                            // same entity name blocks the save. For example, a second map for
                            // "contact" fails with "Entity Map record for contact is already
                            // created."
                            if (context.MessageName.ToUpper() == "CREATE" && targetEntity.LogicalName.ToLower() == "lorleza_entitymap")
                            {
                                tracer.Trace("EntityName: " + entityName);
                                // getEntityMapRecords either returns a collection or throws, so
                                // Count is read without a null test.
                                entityMapRecords = getEntityMapRecords(entityName, ref tracer, service);
                                tracer.Trace("Found EntityMapRecords: " + entityMapRecords.Entities.Count);
                                if (entityMapRecords.Entities.Count > 0)
                                {
                                    throw new InvalidPluginExecutionException("Entity Map record for " + entityName + " is already created.");
                                }
                            }

                            // On Update the pre-image is read under the name PostImage as well.
                            // The duplicate query runs only when the name changed, compared
                            // case-insensitively. Renaming "contact" to "account" checks for
                            // existing account maps, while a save without a rename skips the
                            // check, since the record would otherwise match itself.
                            if (context.MessageName.ToUpper() == "UPDATE" && targetEntity.LogicalName.ToLower() == "lorleza_entitymap" && context.PreEntityImages.Contains("PostImage"))
                            {
                                var beforeImage = new Entity();
                                beforeImage = (Entity)context.PreEntityImages["PostImage"];
                                if (targetEntity != null && beforeImage != null && beforeImage.Attributes.Contains("lorleza_entityname") && beforeImage.Attributes["lorleza_entityname"].ToString() != null)
                                {
                                    string beforeEntityName = Convert.ToString(beforeImage.Attributes["lorleza_entityname"]);
                                    if (!string.IsNullOrEmpty(entityName) && !string.IsNullOrEmpty(beforeEntityName) && entityName.ToLower() != beforeEntityName.ToLower())
                                    {
                                        tracer.Trace("Updated EntityName: " + beforeEntityName);
                                        entityMapRecords = getEntityMapRecords(entityName, ref tracer, service);
                                        tracer.Trace("Update Found EntityMapRecords: " + entityMapRecords.Entities.Count);
                                        if (entityMapRecords.Entities.Count > 0)
                                        {
                                            throw new InvalidPluginExecutionException("Entity Map record for " + entityName + " is already created.");
                                        }
                                    }
                                }
                            }
                            // Only maps without lorleza_linkto get the field check. With a link,
                            // the builders place the address fields inside the link-entity, so
                            // they name attributes of the linked entity rather than of entityName.
                            if (targetEntity.LogicalName.ToLower() == "lorleza_entitymap" && !targetEntity.Attributes.Contains("lorleza_linkto"))
                            {
                                validateEntityFields(targetEntity, entityResponse, tracer, service);
                            }
                            // Runs for every record type, dashboard details included, and leaves
                            // the pruned copies in toolTip, aggCard and hover for CreateFetchXml.
                            tracer.Trace("validateEntityMapFields");
                            //// Validate attribute in tooltip
                            validateEntityMapFields(targetEntity, entityResponse, tracer, service);

                            //Create the FetchXml from customerAddress fields(City,Country,State)
                            CreateFetchXml(targetEntity, ref tracer, service, context, entityDisplayName, entityResponse);
                        }
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Service faults are unwrapped to their detail message, so the user sees the
                // server's text.
                throw new InvalidPluginExecutionException(ex.Detail.Message);
            }
            catch (Exception ex)
            {
                // Everything else, including plug-in errors thrown by inner steps, is rethrown
                // with only its message kept, so the stack trace is lost.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        /// <summary>
        /// A non-empty value in each listed field is taken as an attribute logical name and looked
        /// up case-insensitively in the entity's attribute metadata. A miss adds the field's own
        /// name to lnkremovedField instead of failing the save. The multiple-territory field is
        /// checked as a relationship reference instead. Lookup misses never throw; only unexpected
        /// errors reach the catch blocks.
        /// </summary>
        private void validateEntityFields(Entity entity, RetrieveEntityResponse entityResponse, ITracingService tracing, IOrganizationService service)
        {
            bool found = true;
            // Two names appear twice, so those fields are checked twice and a miss lists them
            // twice in lnkremovedField; blanking on Update gives the same result either way.
            // Unlike GetEntityMapFields, this list also covers the contact, title, template and
            // territory fields.
            var patternFormatFields = new[] {
                            "lorleza_address_line1",
                            "lorleza_address_line2",
                            "lorleza_address_line3",
                            "lorleza_city",
                            "lorleza_county",
                            "lorleza_state",
                            "lorleza_phone",
                            "lorleza_email", 
                            "lorleza_website",
                            "lorleza_country",
                            "lorleza_zipcode",
                            "lorleza_latitude",
                            "lorleza_longitude",
                            "lorleza_title",
                            "lorleza_template",
                            "lorleza_autosearchfilters",
                            "lorleza_multipleterritory",
                            "lorleza_territory","lorleza_autosearchfilters","lorleza_template"
                        };

            try
            {
                tracing.Trace("before Found entity:" + patternFormatFields.Length);

                for (int i = 0; i < patternFormatFields.Length; i++)
                {
                    // Absent, null and empty values are skipped, so an unconfigured field is never
                    // reported.
                    if (entity.Attributes.Contains(patternFormatFields[i]) &&
                        entity.Attributes[patternFormatFields[i]] != null && Convert.ToString(entity.Attributes[patternFormatFields[i]]) != "")
                    {
                        if (patternFormatFields[i] != "lorleza_multipleterritory")
                        {
                            string entityField = string.Empty;
                            entityField = entity.Attributes[patternFormatFields[i]].ToString();
                            // The match ignores case, so a stored value "New_City" matches the
                            // metadata name "new_city". found is overwritten for each field, so
                            // only the current field's result counts.
                            found = entityResponse.EntityMetadata.Attributes.Any(attr => attr.LogicalName.ToLower() == entityField.ToLower());

                            tracing.Trace("Found entity:" + found + " , field name : " + entityField);
                            if (!found)
                            {
                                lnkremovedField.Add(patternFormatFields[i]);
                            }
                        }
                        else //Handle multiple territory
                        {
                            string territory = string.Empty;
                            territory = entity.Attributes[patternFormatFields[i]].ToString();
                            tracing.Trace("In multiple territory check for relationship:");
                            try
                            {
                                if (!string.IsNullOrEmpty(territory))
                                {
                                    // The value is "relationship|field" or just "relationship".
                                    // "rel_x|field_y" gives relationship "rel_x" and field
                                    // "field_y"; "rel_x" alone uses "rel_x" for both; with three
                                    // or more parts the field falls back to the first part. Only
                                    // the relationship is looked up, and the field part just has
                                    // to be non-empty.
                                    string[] territories = territory.Split('|');
                                    string relationshipName = territories[0];
                                    string territoryField = territories.Length == 2 ? territories[1] : territories[0];
                                    // A value such as "rel_x|" leaves an empty field part, so the
                                    // field is listed as removed without any service call.
                                    if (!string.IsNullOrEmpty(territoryField))
                                    {
                                        // Relationship metadata is fetched by schema name, and the
                                        // response has to be a many-to-many relationship to count
                                        // as found.
                                        var request = new RetrieveRelationshipRequest { Name = relationshipName };
                                        var response = (RetrieveRelationshipResponse)service.Execute(request);
                                        if (response != null && response.RelationshipMetadata != null)
                                        {
                                            // The explicit cast throws InvalidCastException for a
                                            // one-to-many relationship, and the catch below then
                                            // lists the field as removed.
                                            var relMetadata = (ManyToManyRelationshipMetadata)response.RelationshipMetadata;
                                            if (relMetadata != null)
                                            {
                                                tracing.Trace("Found relationship:");
                                            }
                                            else
                                            {
                                                lnkremovedField.Add(patternFormatFields[i]);
                                            }
                                        }
                                        else
                                        {
                                            lnkremovedField.Add(patternFormatFields[i]);
                                        }
                                    }
                                    else
                                    {
                                        lnkremovedField.Add(patternFormatFields[i]);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the relationship lookup, such as an unknown name,
                                // marks the field as removed and lets validation go on with the
                                // next field.
                                lnkremovedField.Add(patternFormatFields[i]);
                            }
                        }
                    }
                }

                tracing.Trace("After Found entity:");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }

        }

        /// <summary>
        /// Prunes three delimited attribute lists of items naming attributes the target entity
        /// lacks. Each list is split on ':' into segments. A segment containing '|' has its double
        /// quotes stripped and is split on ';' into items shaped "label|logicalname...". An item
        /// whose second part has no '.' is checked by exact, case-sensitive logical-name match.
        /// Dotted names, meaning alias.attribute on a linked entity, are left alone.
        /// </summary>
        private void validateEntityMapFields(Entity entity, RetrieveEntityResponse entityResponse, ITracingService tracing, IOrganizationService service)
        {
            try
            {
                if (entity.Attributes.Contains("lorleza_tooltip") && entity.Attributes["lorleza_tooltip"].ToString() != null)
                {
                    // When lorleza_tooltip is absent, toolTip keeps the empty string set in
                    // Execute, and that empty value is what CreateFetchXml writes on Update.
                    toolTip = entity.Attributes["lorleza_tooltip"].ToString();
                    tracing.Trace("toolTip: " + toolTip);
                    var result = entity.Attributes["lorleza_tooltip"].ToString().Split(':');

                    for (int i = 0; i < result.Length; i++)
                    {
                        tracing.Trace(result[i].ToString() + result[i].Contains('|'));
                        // Segments without '|' hold no attribute reference and are passed over
                        // unchanged.
                        if (result[i].Contains('|'))
                        {
                            var attrColl = new
                            {
                                attributes = result[i].Replace("\"", "").Split(';')
                            };
                            IEnumerable<AttributeMetadata> attrMetaData = null;
                            for (int j = 0; j < attrColl.attributes.Length; j++)
                            {
                                // Items with fewer than two '|' parts are ignored. Only items
                                // whose second part is a plain name on the main entity are
                                // verified.
                                if (attrColl.attributes[j].Split('|').Length > 1 && !attrColl.attributes[j].Split('|')[1].ToString().Contains('.'))
                                {
                                    tracing.Trace("Logical Name: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    attrMetaData = entityResponse.EntityMetadata.Attributes.Where(a => a.LogicalName == attrColl.attributes[j].Split('|')[1].ToString());
                                    tracing.Trace("LogicalName: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    // Count() runs the filter right away, while j still points at
                                    // this item, so the captured index gives the intended name.
                                    if (attrMetaData.Count() == 0)
                                    {
                                        // The missing item is cut out together with one
                                        // neighbouring ';'. For "A|name;B|bogus" with only "bogus"
                                        // missing, ";B|bogus" is removed and "A|name" remains. A
                                        // lone item with no ';' beside it stays. The search uses
                                        // the quote-free item against the unstripped text, so an
                                        // item stored inside quotes is not found.
                                        toolTip = toolTip.Replace(";" + attrColl.attributes[j], "").Replace(attrColl.attributes[j] + ";", "");
                                        tracing.Trace("toolTip: " + toolTip);
                                    }
                                }
                            }
                        }
                    }

                    tracing.Trace("Updated ToolTip: " + toolTip);
                }

                //Aggregate Card Field
                if (entity.Attributes.Contains("lorleza_aggregatefield") && entity.Attributes["lorleza_aggregatefield"].ToString() != null)
                {
                    // Same pruning as the tooltip block, applied to lorleza_aggregatefield; an
                    // absent value leaves aggCard empty.
                    aggCard = entity.Attributes["lorleza_aggregatefield"].ToString();
                    tracing.Trace("Aggregate: " + aggCard);
                    var result = entity.Attributes["lorleza_aggregatefield"].ToString().Split(':');

                    for (int i = 0; i < result.Length; i++)
                    {
                        tracing.Trace(result[i].ToString() + result[i].Contains('|'));
                        if (result[i].Contains('|'))
                        {
                            var attrColl = new
                            {
                                attributes = result[i].Replace("\"", "").Split(';')
                            };
                            IEnumerable<AttributeMetadata> attrMetaData = null;
                            for (int j = 0; j < attrColl.attributes.Length; j++)
                            {
                                if (attrColl.attributes[j].Split('|').Length > 1 && !attrColl.attributes[j].Split('|')[1].ToString().Contains('.'))
                                {
                                    tracing.Trace("Logical Name: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    attrMetaData = entityResponse.EntityMetadata.Attributes.Where(a => a.LogicalName == attrColl.attributes[j].Split('|')[1].ToString());
                                    tracing.Trace("LogicalName: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    if (attrMetaData.Count() == 0)
                                    {
                                        // Cuts the missing item together with one adjacent ';',
                                        // exactly as for the tooltip.
                                        aggCard = aggCard.Replace(";" + attrColl.attributes[j], "").Replace(attrColl.attributes[j] + ";", "");
                                        tracing.Trace("Aggregate: " + aggCard);
                                    }
                                }
                            }
                        }
                    }

                    tracing.Trace("Updated Aggregate: " + aggCard);
                }

                //Hover Field
                if (entity.Attributes.Contains("lorleza_titleattributes") && entity.Attributes["lorleza_titleattributes"].ToString() != null)
                {
                    // Same pruning again for lorleza_titleattributes, stored in hover.
                    hover = entity.Attributes["lorleza_titleattributes"].ToString();
                    tracing.Trace("Hover: " + hover);
                    var result = entity.Attributes["lorleza_titleattributes"].ToString().Split(':');

                    for (int i = 0; i < result.Length; i++)
                    {
                        tracing.Trace(result[i].ToString() + result[i].Contains('|'));
                        if (result[i].Contains('|'))
                        {
                            var attrColl = new
                            {
                                attributes = result[i].Replace("\"", "").Split(';')
                            };
                            IEnumerable<AttributeMetadata> attrMetaData = null;
                            for (int j = 0; j < attrColl.attributes.Length; j++)
                            {
                                if (attrColl.attributes[j].Split('|').Length > 1 && !attrColl.attributes[j].Split('|')[1].ToString().Contains('.'))
                                {
                                    tracing.Trace("Logical Name: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    attrMetaData = entityResponse.EntityMetadata.Attributes.Where(a => a.LogicalName == attrColl.attributes[j].Split('|')[1].ToString());
                                    tracing.Trace("LogicalName: " + attrColl.attributes[j].Split('|')[1].ToString());
                                    if (attrMetaData.Count() == 0)
                                    {
                                        hover = hover.Replace(";" + attrColl.attributes[j], "").Replace(attrColl.attributes[j] + ";", "");
                                        tracing.Trace("Hover: " + hover);
                                    }
                                }
                            }
                        }
                    }

                    tracing.Trace("Updated Hover: " + hover);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        /// <summary>
        /// Reads the entity name, type, categories, measure, link attribute, view FetchXML and
        /// title from the record, derives the id attribute from metadata, then picks a builder. Map
        /// records without view FetchXML clear validFetchxml and get a query built from scratch.
        /// With view FetchXML, or for dashboard records, the second block builds from the parsed
        /// view. The query, link query and names then go onto the record: directly on Create,
        /// through a separate Update on Update.
        /// </summary>
        private void CreateFetchXml(Entity entity, ref ITracingService tracing, IOrganizationService service, IPluginExecutionContext context, string displayName, RetrieveEntityResponse entityResponse)
        {
            string fetchFinalXml = string.Empty;
            string linkEntityName = string.Empty;
            string entityName = string.Empty;
            string viewFetchXml = string.Empty;
            string linkTo = string.Empty;
            string titleField = string.Empty;
            string idField = string.Empty;
            string entityCategory = string.Empty;
            string category = string.Empty;
            string userQuery = string.Empty;
            int addressFields = 0;
            bool validFetchxml = true;
            Microsoft.Xrm.Sdk.Messages.RetrieveAttributeResponse response = null;
            string[] targets = null;
            Entity dashboard = null;
            Dictionary<int, string> entityMapFields = new Dictionary<int, string>();
            string attributeType = string.Empty;

            tracing.Trace("In createFetchXml");
            try
            {
                // Re-read here with the same lowercase-and-trim rule as in Execute.
                if (entity.Attributes.Contains("lorleza_entityname") && entity.Attributes["lorleza_entityname"].ToString() != null)
                {
                    entityName = entity.Attributes["lorleza_entityname"].ToString().ToLower().Trim();
                    tracing.Trace("Entity Name: " + entityName);
                }

                // The option value matters only in the dashboard grouping step, where value 2 lets
                // lorleza_measure take part. A column that is not an option set fails the cast and
                // the save. A value of 0 leaves addressFields at 0.
                if (entity.Attributes.Contains("lorleza_type") && ((OptionSetValue)entity.Attributes["lorleza_type"]).Value != 0)
                {
                    addressFields = ((OptionSetValue)entity.Attributes["lorleza_type"]).Value;
                    tracing.Trace("Map Type: " + addressFields);
                }

                // The category lookup is resolved to the referenced record's lorleza_name,
                // lowercased. That name is later used as an attribute name for grouping.
                if (entity.Attributes.Contains("lorleza_entitycategoryid") && entity.Attributes["lorleza_entitycategoryid"] != null
                    && ((EntityReference)entity.Attributes["lorleza_entitycategoryid"]).Id != Guid.Empty)
                {
                    Guid entityCategoryId = ((EntityReference)entity.Attributes["lorleza_entitycategoryid"]).Id;
                    tracing.Trace("entity categoryId: " + entityCategoryId);
                    var entityOptions = service.Retrieve("lorleza_entitycategory", entityCategoryId, new ColumnSet("lorleza_name"));
                    if (entityOptions != null)
                    {
                        if (entityOptions.Attributes.Contains("lorleza_name"))
                        {
                            entityCategory = entityOptions.Attributes["lorleza_name"].ToString().ToLower().Trim();
                            tracing.Trace("Entity Category: " + entityCategory);
                        }
                    }
                }

                // The normalized category is also set on the working record. On Create that is the
                // saved Target; on Update only dashboard records get it back, through the separate
                // update below.
                if (entity.Attributes.Contains("lorleza_category") && entity.Attributes["lorleza_category"] != null && entity.Attributes["lorleza_category"].ToString() != string.Empty)
                {
                    category = entity.Attributes["lorleza_category"].ToString().ToLower().Trim();
                    tracing.Trace("Category: " + category);
                    entity["lorleza_category"] = category;
                }

                tracing.Trace("after category");
                string measure = string.Empty;
                if (entity.Attributes.Contains("lorleza_measure") && entity.Attributes["lorleza_measure"].ToString() != null)
                {
                    measure = entity.Attributes["lorleza_measure"].ToString().ToLower().Trim();
                    tracing.Trace("Measure: " + measure);
                }

                // linkTo names a lookup on the main entity through which address fields are read
                // from a related record. A customer lookup yields its first two targets joined as
                // "a|b", for example "account|contact" in metadata order; any other lookup yields
                // its first target. Only GetFetchXMLForOtherLinkEntity uses linkEntityName.
                if (entity.Attributes.Contains("lorleza_linkto") && entity.Attributes["lorleza_linkto"].ToString() != null)
                {
                    linkTo = entity.Attributes["lorleza_linkto"].ToString().ToLower().Trim();
                    tracing.Trace("Link To: " + linkTo);

                    response = RetrieveEntityMetaData(entityName, linkTo, service);
                    // The cast throws InvalidCastException when linkTo is not a lookup, and the
                    // customer branch needs at least two targets. Either failure stops the save
                    // with its message.
                    targets = ((LookupAttributeMetadata)response.AttributeMetadata).Targets;
                    attributeType = Convert.ToString(response.AttributeMetadata.AttributeType);
                    if (targets != null)
                    {
                        if (attributeType.ToLowerInvariant() == "customer")
                        {
                            linkEntityName = targets[0] + "|";
                            linkEntityName += targets[1];
                        }
                        else
                        {
                            linkEntityName = targets[0];
                        }
                    }
                    tracing.Trace("Link Entity Name: " + linkEntityName);
                }

                // The stored view FetchXML decides between the two builder blocks below: empty
                // means the query is built from scratch.
                if (entity.Attributes.Contains("lorleza_viewfetchxml") && entity.Attributes["lorleza_viewfetchxml"].ToString() != null)
                {
                    viewFetchXml = entity.Attributes["lorleza_viewfetchxml"].ToString();
                    tracing.Trace("View FetchXML: " + viewFetchXml);
                }

                if (entity.Attributes.Contains("lorleza_title") && entity.Attributes["lorleza_title"].ToString() != null)
                {
                    titleField = entity.Attributes["lorleza_title"].ToString().ToLower().Trim();
                    tracing.Trace("Title: " + titleField);
                }

                // Activities share the primary key activityid; other entities use the logical name
                // plus "id", so "account" gives "accountid". A null IsActivity counts as not an
                // activity.
                if (entityResponse.EntityMetadata.IsActivity == null || (bool)entityResponse.EntityMetadata.IsActivity == false)
                {
                    idField = entityResponse.EntityMetadata.LogicalName.ToString() + "id";
                    tracing.Trace("Custome Entity Field value: " + idField);
                }
                else
                {
                    idField = "activityid";
                    tracing.Trace("Custome activity Entity Field value: " + idField);
                }

                // Convert.ToBoolean turns a null IsActivity into false. Both values are set here
                // on the working record and set again on the update entity below.
                entity["lorleza_isactivity"] = Convert.ToBoolean(entityResponse.EntityMetadata.IsActivity);
                entity["lorleza_entitylanguagelabels"] = getJsonString(entityResponse);

                // Create entityMapfields for FetchXml
                tracing.Trace("entityMapFields");
                // Address field names in a fixed order, keyed 0..n-1, which every builder indexes
                // directly.
                entityMapFields = GetEntityMapFields(entity, ref tracing);

                // Any record that is not lorleza_dashboarddetails is treated as a map record, and
                // its Update goes to lorleza_entitymap with the same Id.
                if (entity.LogicalName.ToLower() != "lorleza_dashboarddetails")
                {
                    dashboard = new Entity("lorleza_entitymap");
                    if (string.IsNullOrEmpty(viewFetchXml))
                    {
                        // No view selected: clearing validFetchxml keeps the second block from
                        // rebuilding the query from the empty view.
                        validFetchxml = false;
                        //Create Addres Fetch
                        if (linkTo == string.Empty)
                        {
                            tracing.Trace("Create View FetchXML with only address attributes");
                            // With no link, the address fields sit on the main entity itself.
                            fetchFinalXml = GetFetchXMLForAddressAttributes(entityName, entityMapFields, titleField, idField, ref tracing);
                        }
                        else
                        {
                            // The attribute type is tested before the regardingobjectid name, so a
                            // customer-type lookup always takes the two-link customer branch.
                            if (attributeType.ToLowerInvariant() == "customer")
                            {
                                tracing.Trace("Found customer");
                                fetchFinalXml = GetFetchXMLForCustomer(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, titleField, idField, ref tracing);
                            }
                            else if (linkTo.ToLower() == "regardingobjectid")
                            {
                                tracing.Trace("Found regardingobjectid");
                                // regardingobjectid gets contact, account and lead links.
                                fetchFinalXml = GetFetchXMLForActivity(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, titleField, idField, ref tracing, ref service);
                            }
                            else
                            {
                                tracing.Trace("Found other: " + linkTo.ToLower());
                                // Any other lookup gets a single outer link to its first target.
                                fetchFinalXml = GetFetchXMLForOtherLinkEntity(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, linkEntityName, titleField, idField, ref tracing);
                            }
                        }
                    }
                }
                else
                {
                    dashboard = new Entity("lorleza_dashboarddetails");
                    // Dashboard records start from the user's own query, which must at least parse
                    // as XML, or checkUserQuery throws and the save fails.
                    if (entity.Attributes.Contains("lorleza_userquery"))
                    {
                        fetchFinalXml = entity.Attributes["lorleza_userquery"].ToString();
                        checkUserQuery(fetchFinalXml);
                    }
                }

                // True when view FetchXML exists or the record is a dashboard. The builders then
                // run from the parsed view and replace any query set above.
                if (validFetchxml)
                {
                    if (!string.IsNullOrEmpty(linkTo))
                    {

                        if (attributeType.ToLowerInvariant() == "customer")
                        {
                            tracing.Trace("Found customer");
                            fetchFinalXml = GetFetchXMLForCustomer(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, titleField, idField, ref tracing);
                        }
                        else if (linkTo.ToLower() == "regardingobjectid")
                        {
                            tracing.Trace("Found regardingobjectid");
                            fetchFinalXml = GetFetchXMLForActivity(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, titleField, idField, ref tracing, ref service);
                        }
                        else
                        {
                            tracing.Trace("Found other: " + linkTo.ToLower());
                            fetchFinalXml = GetFetchXMLForOtherLinkEntity(viewFetchXml, entityName, validFetchxml, ref userQuery, entityMapFields, linkTo, linkEntityName, titleField, idField, ref tracing);
                        }
                    }
                    else
                    {
                        // A dashboard without a link attribute: on Update the query is rebuilt
                        // from the list of fields when the view belongs to the same entity, or the
                        // user query is taken otherwise; on Create the user query is taken after a
                        // parse check.
                        if (entity.LogicalName.ToLower() == "lorleza_dashboarddetails")
                        {
                            tracing.Trace("Found entity:" + entity.LogicalName.ToLower());
                            if (context.MessageName.ToUpper() == "UPDATE")
                            {
                                tracing.Trace("Triggered for message:" + context.MessageName.ToUpper());
                                if (entity.Attributes.Contains("lorleza_entityname") && entity.Attributes["lorleza_entityname"] != null)
                                {
                                    // matchEntityNames throws, failing the save, when the view's
                                    // root entity differs from the record's entity name. So the
                                    // else branch is reached only when viewFetchXml is empty.
                                    if (viewFetchXml != string.Empty && matchEntityNames(viewFetchXml, entity.Attributes["lorleza_entityname"].ToString().ToLower().Trim(), tracing))
                                    {
                                        fetchFinalXml = GetFetchXMLForDashboard(entity, entityMapFields, tracing);
                                    }
                                    else if (entity.Attributes.Contains("lorleza_userquery") && entity.Attributes["lorleza_userquery"] != null)
                                    {
                                        fetchFinalXml = entity.Attributes["lorleza_userquery"].ToString();
                                    }
                                }
                            }
                            else if (context.MessageName.ToUpper() == "CREATE")
                            {
                                tracing.Trace("found:" + context.MessageName.ToUpper());
                                if (entity.Attributes.Contains("lorleza_userquery") && entity.Attributes["lorleza_userquery"] != null)
                                {
                                    fetchFinalXml = entity.Attributes["lorleza_userquery"].ToString();
                                    checkUserQuery(fetchFinalXml);
                                }
                            }
                            // Later assignments win, so the priority is the category lookup name,
                            // then the category text, then the measure (type 2 only). Example:
                            // type 2 with measure "revenue" and no categories gives "revenue";
                            // adding category "region" makes it "region".
                            string GroupingField = string.Empty;

                            if (addressFields == 2)
                            {
                                if (measure != string.Empty)
                                {
                                    GroupingField = measure;
                                }
                                if (category != string.Empty)
                                {
                                    GroupingField = category;
                                }
                                if (entityCategory != String.Empty)
                                {
                                    GroupingField = entityCategory;
                                }
                            }
                            else
                            {
                                if (category != string.Empty)
                                {
                                    GroupingField = category;
                                }
                                if (entityCategory != String.Empty)
                                {
                                    GroupingField = entityCategory;
                                }
                            }
                            // An empty grouping leaves the query as it is. Otherwise fetchFinalXml
                            // must parse by now; an empty query makes XElement.Parse fail, and the
                            // save stops with that message.
                            if (GroupingField != string.Empty)
                            {
                                fetchFinalXml = getQueryWithGroupingFields(fetchFinalXml, GroupingField, tracing);
                            }

                        }
                        else
                        {
                            tracing.Trace("Main Entity");
                            // A map record with a view and no link reuses the view, with the
                            // address, id and title attributes added.
                            fetchFinalXml = GetFetchXMLForMainEntity(viewFetchXml, entityMapFields, titleField, idField, ref userQuery, ref tracing);
                        }
                    }
                }

                //Assign the name of entity to 'lorleza_entityname'
                tracing.Trace("New Fetch XML: " + fetchFinalXml);
                // lorleza_linkquery stays empty unless a builder set userQuery through its ref
                // parameter.
                entity["lorleza_query"] = fetchFinalXml;
                entity["lorleza_linkquery"] = userQuery;
                entity["lorleza_entityname"] = entityName;
                // Set DisplayName in CRM only for EntityMapFields and not for DashboardDetails
                if (entity.LogicalName.ToLower() != "lorleza_dashboarddetails")
                {
                    entity["lorleza_displayname"] = displayName;
                }

                // On Create entity is the Target object, so the assignments above already change
                // what is saved. Storing it back keeps InputParameters pointing at the same
                // object.
                if (context.MessageName.ToUpper() == "CREATE")
                {
                    context.InputParameters["Target"] = entity;
                }
                else if (context.MessageName.ToUpper() == "UPDATE")
                {
                    // Set new values on Dashboard and update in CRM
                    dashboard.Id = entity.Id;
                    // On Update the working record is an image whose changes are not saved. The
                    // values are therefore copied to a new entity with the same Id and written
                    // with service.Update.
                    dashboard["lorleza_query"] = fetchFinalXml;
                    dashboard["lorleza_entityname"] = entityName;
                    dashboard["lorleza_isactivity"] = Convert.ToBoolean(entityResponse.EntityMetadata.IsActivity);
                    dashboard["lorleza_entitylanguagelabels"] = getJsonString(entityResponse);

                    // If Menu is entity map set the below attributes
                    if (entity.LogicalName.ToLower() != "lorleza_dashboarddetails")
                    {
                        // Map records also get the pruned lists from validateEntityMapFields,
                        // including empty strings where a list was absent.
                        dashboard["lorleza_linkquery"] = userQuery;
                        dashboard["lorleza_displayname"] = displayName;
                        dashboard["lorleza_tooltip"] = toolTip;
                        dashboard["lorleza_titleattributes"] = hover;
                        dashboard["lorleza_aggregatefield"] = aggCard;
                        // Each configured field whose reference did not resolve is cleared by
                        // writing an empty string.
                        foreach (string attr in lnkremovedField)
                        {
                            dashboard[attr] = "";
                        }
                    }

                    if (entity.LogicalName.ToLower() == "lorleza_dashboarddetails" && category != string.Empty)
                    {
                        dashboard["lorleza_category"] = category;
                    }

                    // This Update runs inside the plug-in and can start a nested pipeline, which
                    // the depth check in Execute stops.
                    service.Update(dashboard);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        /// <summary>
        /// Adds one attribute as the first child of the query's entity and rebuilds the root. Only
        /// count and page survive from the input root; the rest is replaced by fixed attributes
        /// with distinct set to true. For example, count="50" without page gives count="50"
        /// page="1", and a page without count is dropped.
        /// </summary>
        private string getQueryWithGroupingFields(string query, string fieldTobeAdded, ITracingService tracing)
        {
            string ret = "";
            try
            {
                XElement fetchXML = XElement.Parse(query);
                // Element finds only a direct child named entity. A query without one leaves
                // entityElem null, and the next call throws.
                XElement entityElem = fetchXML.Element("entity");
                tracing.Trace("Parsed Entity");
                XElement[] addresssAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",fieldTobeAdded))
                                                                };
                entityElem.AddFirst(addresssAttribute);
                // Only the entity element is serialized; the root is put back by string
                // concatenation below.
                string fetchXMLString = entityElem.ToString();

                // Attributes(name) returns an empty sequence, never null, when the attribute is
                // missing, so the Count() test is what decides.
                var attCount = fetchXML.Attributes("count");
                var attPage = fetchXML.Attributes("page");
                String xmlCountPage = String.Empty;

                if (attCount != null && attCount.Count() > 0 && attCount.First().Value != string.Empty)
                {
                    if (attPage != null && attPage.Count() > 0 && attPage.First().Value != string.Empty)
                    {
                        tracing.Trace("Found count " + attCount);
                        tracing.Trace("Found page " + attPage);
                        xmlCountPage = "count=\"" + attCount.First().Value + "\" page=\"" + attPage.First().Value + "\"";
                        tracing.Trace("Count XML: " + xmlCountPage);
                    }
                    else
                    {
                        tracing.Trace("Found count " + attCount);
                        xmlCountPage = "count=\"" + attCount.First().Value + "\" page=\"1\"";
                        tracing.Trace("Count XML: " + xmlCountPage);
                    }
                }

                ret = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\"  " + xmlCountPage + ">" + fetchXMLString + "</fetch>";
                tracing.Trace("Returning Entity");
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Collects the values of the address and coordinate fields, skipping absent, null and
        /// empty ones, under keys 0..n-1 in array order. Example: address line1 "street", line2
        /// empty and city "town" give {0: "street", 1: "town"}. The keys stay contiguous, which the
        /// builders rely on when they read entries 0 through Count-1.
        /// </summary>
        private Dictionary<int, string> GetEntityMapFields(Entity entity, ref ITracingService tracing)
        {
            Dictionary<int, string> entityMapFields = new Dictionary<int, string>();
            var patternFormatFields = new[] {
                            "lorleza_address_line1",
                            "lorleza_address_line2",
                            "lorleza_address_line3",
                            "lorleza_city",
                            "lorleza_county",
                            "lorleza_state",
                            "lorleza_country",
                            "lorleza_zipcode",
                            "lorleza_latitude",
                            "lorleza_longitude",
                        };

            try
            {
                int addressFieldIndex = 0;
                for (var index = 0; index < patternFormatFields.Length; index++)
                {
                    if (entity.Attributes.Contains(patternFormatFields[index]) &&
                        entity.Attributes[patternFormatFields[index]] != null && Convert.ToString(entity.Attributes[patternFormatFields[index]]) != "")
                    {
                        entityMapFields.Add(addressFieldIndex, entity.Attributes[patternFormatFields[index]].ToString());
                        addressFieldIndex++;
                    }
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return entityMapFields;
        }

        /// <summary>
        /// Only checks that the text parses as XML and discards the result. For text rejected at
        /// its very first character, the parser's message is replaced with "Please provide a valid
        /// query."; any other parse message passes through. The plain exceptions thrown here become
        /// plug-in errors in CreateFetchXml's catch.
        /// </summary>
        private void checkUserQuery(string userQuery)
        {
            try
            {
                XElement userQueryXml = XElement.Parse(userQuery);
            }
            catch (Exception ex)
            {
                if (ex.Message == "Data at the root level is invalid. Line 1, position 1.")
                {
                    throw new Exception("Please provide a valid query.");
                }
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds a fresh query on entityName. AddFirst inserts before existing children, so the
        /// final order is the address fields, then the id attribute, then the title. Example:
        /// fields {0: "city", 1: "state"} with id "accountid" give an array of three and children
        /// city, state, accountid, title.
        /// </summary>
        private string GetFetchXMLForAddressAttributes(string entityName, Dictionary<int, string> entityMapFields, string titleField, string idField, ref ITracingService tracing)
        {
            string formatFetchXml = string.Empty;
            string strURL = string.Empty;
            string fetchQuery = string.Empty;

            try
            {
                XElement entity = new XElement("entity", new XAttribute("name", entityName));
                XElement[] titleAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",titleField))
                                                                };
                entity.AddFirst(titleAttribute);
                int count = entityMapFields.Count;
                tracing.Trace("count: " + count);
                // The count grows by one only when the id will be appended, which happens only if
                // no address field already names it, so the array never has an empty slot.
                if (!string.IsNullOrEmpty(idField))
                {
                    if (!entityMapFields.ContainsValue(idField))
                    {
                        count = count + 1;
                    }
                }
                XElement[] addressAttributes = new XElement[count];
                for (var index = 0; index < entityMapFields.Count; index++)
                {
                    tracing.Trace(entityMapFields[index]);
                    addressAttributes[index] = new XElement("attribute", new XAttribute("name", entityMapFields[index]));
                    tracing.Trace(addressAttributes[index].ToString());
                }
                if (!string.IsNullOrEmpty(idField))
                {
                    if (!entityMapFields.ContainsValue(idField))
                    {
                        addressAttributes[entityMapFields.Count] = new XElement("attribute", new XAttribute("name", idField));
                        tracing.Trace(addressAttributes[entityMapFields.Count].ToString());
                    }
                }
                tracing.Trace("addressAttributes: " + addressAttributes.Length);
                entity.AddFirst(addressAttributes);
                formatFetchXml = entity.ToString();
                // The root carries fixed attributes with distinct set to true and no count or
                // page.
                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + formatFetchXml + "</fetch>";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// Starts from the parsed view and puts the address fields, id and title before the view's
        /// own children, in that order. The first link-entity directly under entity is copied into
        /// linkXml, which is stored as lorleza_linkquery. The first filter directly under entity is
        /// then removed, so the view's conditions do not limit the result, while filters inside
        /// link-entities remain. Root attributes such as count are not carried over.
        /// </summary>
        private string GetFetchXMLForMainEntity(string viewFetchXml, Dictionary<int, string> entityMapFields, string titleField, string idField, ref string linkXml, ref ITracingService tracing)
        {
            string formatFetchXml = string.Empty;
            string fetchQuery = string.Empty;
            string linkElement = string.Empty;

            try
            {
                XElement fetchXML = XElement.Parse(viewFetchXml);
                XElement entity = fetchXML.Element("entity");
                tracing.Trace("get Entity");
                XElement[] titleAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",titleField))
                                                                };
                entity.AddFirst(titleAttribute);

                XElement[] idAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",idField))
                                                                };
                // Added after the title, so it ends up before it.
                entity.AddFirst(idAttribute);

                int count = entityMapFields.Count;
                tracing.Trace("count: " + count);
                XElement[] addressAttributes = new XElement[count];
                for (var index = 0; index < entityMapFields.Count; index++)
                {
                    tracing.Trace(entityMapFields[index]);
                    addressAttributes[index] = new XElement("attribute", new XAttribute("name", entityMapFields[index]));
                    tracing.Trace(addressAttributes[index].ToString());
                }
                tracing.Trace("addressAttributes: " + addressAttributes.Length);
                entity.AddFirst(addressAttributes);
                // The attribute insertions above only add attribute children, so this still finds
                // the view's own first link-entity.
                XElement linkElementFetchXml = entity.Element("link-entity");
                if (linkElementFetchXml != null)
                {
                    linkElement = linkElementFetchXml.ToString();
                }
                if (linkElement != null && linkElement != string.Empty)
                {
                    tracing.Trace("Found linkquery from view fetch xml: " + linkElement);
                    linkXml = linkElement.ToString();
                }
                XElement FilterElement = entity.Element("filter");
                if (FilterElement != null)
                {
                    FilterElement.Remove();
                }
                formatFetchXml = entity.ToString();
                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + formatFetchXml + "</fetch>";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// Adds one outer link-entity to linkEntityName, joined on linkTo and aliased "map", that
        /// holds the address fields. Example: linkTo "parentaccountid" with target "account" gives
        /// name="account" to="parentaccountid" from="accountid". The from value is always the
        /// target name plus "id".
        /// </summary>
        private string GetFetchXMLForOtherLinkEntity(string viewFetchXml, string entityName, bool isViewSelected, ref string linkXML, Dictionary<int, string> entityMapFields, string linkTo, string linkEntityName, string titleField, string idField, ref ITracingService tracing)
        {
            string formatFetchXml = string.Empty;
            string fetchQuery = string.Empty;
            string linkElement = string.Empty;
            XElement entity = null;
            try
            {
                // With isViewSelected false, the entity element is built from the name alone, with
                // no view filters or links.
                if (isViewSelected)
                {
                    XElement fetchXML = XElement.Parse(viewFetchXml);
                    entity = fetchXML.Element("entity");
                }
                else
                {
                    entity = new XElement("entity", new XAttribute("name", entityName));
                }
                XElement[] titleAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",titleField))
                                                                };
                entity.AddFirst(titleAttribute);

                XElement[] idAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",idField))
                                                                };
                entity.AddFirst(idAttribute);

                XElement linkFetchXml = new XElement("link-entity", new XAttribute("name", linkEntityName), new XAttribute("to", linkTo), new XAttribute("from", linkEntityName + "id"), new XAttribute("link-type", "outer"), new XAttribute("alias", "map"));

                int count = entityMapFields.Count;
                XElement[] linkentityAddressAttributes = new XElement[count];
                for (var index = 0; index < entityMapFields.Count; index++)
                {
                    linkentityAddressAttributes[index] = new XElement("attribute", new XAttribute("name", entityMapFields[index]));

                }
                linkFetchXml.AddFirst(linkentityAddressAttributes);

                // The view's link is read before the new link is added below, so linkElement never
                // picks up the generated one. linkXML is the view's first link, if any, followed
                // by the new link.
                XElement linkElementFetchXml = entity.Element("link-entity");
                if (linkElementFetchXml != null)
                {
                    linkElement = linkElementFetchXml.ToString();
                }
                if (linkElement != null && linkElement != string.Empty)
                {
                    tracing.Trace("Found linkquery from view fetch xml: " + linkElement);
                    linkXML = linkElement.ToString() + linkFetchXml.ToString();
                }
                else
                {
                    linkXML = linkFetchXml.ToString();
                }


                // The new link goes last among the entity's children.
                entity.Add(linkFetchXml);

                XElement FilterElement = entity.Element("filter");
                if (FilterElement != null)
                {
                    FilterElement.Remove();
                }
                formatFetchXml = entity.ToString();
                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + formatFetchXml + "</fetch>";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// Adds two outer links on the same linkTo, to contact (alias drasavancont) and account
        /// (alias drasavanacc), each holding the address fields. The outer join keeps rows whose
        /// customer is of the other kind. Links with these names and aliases already joined on
        /// customerid are removed first, so a view that carries them does not get a second copy.
        /// The first remaining direct link-entity from the view is renamed to alias custalias.
        /// </summary>
        private string GetFetchXMLForCustomer(string viewFetchXml, string entityName, bool isViewSelected, ref string linkXML, Dictionary<int, string> entityMapFields, string linkTo, string titleField, string idField, ref ITracingService tracing)
        {
            string formatFetchXml = string.Empty;
            string fetchQuery = string.Empty;
            string linkElement = string.Empty;
            XElement entity = null;
            try
            {
                if (isViewSelected)
                {
                    XElement fetchXML = XElement.Parse(viewFetchXml);
                    entity = fetchXML.Element("entity");
                }
                else
                {
                    entity = new XElement("entity", new XAttribute("name", entityName));
                }
                XElement[] titleAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",titleField))
                                                                };
                entity.AddFirst(titleAttribute);

                XElement[] idAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",idField))
                                                                };
                entity.AddFirst(idAttribute);

                XElement linkFetchXmlContact = new XElement("link-entity", new XAttribute("name", "contact"), new XAttribute("to", linkTo), new XAttribute("from", "contactid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavancont"));
                // The search matches only links joined on "customerid", whatever linkTo is. A
                // link-entity lacking an alias or name attribute makes Value throw.
                XElement resultContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("alias").Value == "drasavancont" && el.Attribute("name").Value == "contact");
                IEnumerable<XElement> attributeMemberOfCustomerContact;
                if (resultContact != null)
                {
                    tracing.Trace("inside resultContact");
                    attributeMemberOfCustomerContact = resultContact.Elements();
                    resultContact.Remove();
                }
                else
                {
                    tracing.Trace("Not found link entity for drasavancont: " + entity.ToString());
                }

                XElement linkFetchXmlAccount = new XElement("link-entity", new XAttribute("name", "account"), new XAttribute("to", linkTo), new XAttribute("from", "accountid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavanacc"));
                XElement resultAccount = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("alias").Value == "drasavanacc" && el.Attribute("name").Value == "account");
                if (resultAccount != null)
                {
                    tracing.Trace("inside resultAccount");
                    attributeMemberOfCustomerContact = resultAccount.Elements();
                    resultAccount.Remove();
                }
                else
                {
                    tracing.Trace("Not found link entity for drasavanacc: " + entity.ToString());
                }

                int count = entityMapFields.Count;
                XElement[] linkentityAddressAttributes = new XElement[count];
                for (var index = 0; index < entityMapFields.Count; index++)
                {
                    linkentityAddressAttributes[index] = new XElement("attribute", new XAttribute("name", entityMapFields[index]));

                }
                // After the first AddFirst the attribute elements have a parent, so LINQ to XML
                // copies them for the account link, and both links get the same list.
                linkFetchXmlContact.AddFirst(linkentityAddressAttributes);
                linkFetchXmlAccount.AddFirst(linkentityAddressAttributes);

                XElement linkElementFetchXml = entity.Element("link-entity");
                if (linkElementFetchXml != null)
                {
                    // The rename changes the element inside entity, so linkXML and the final query
                    // both carry alias custalias.
                    linkElementFetchXml.SetAttributeValue("alias", "custalias");
                    linkElement = linkElementFetchXml.ToString();
                }
                if (linkElement != null && linkElement != string.Empty)
                {
                    tracing.Trace("Found linkquery from view fetch xml: " + linkElement);
                    linkXML = linkElement.ToString() + linkFetchXmlContact.ToString() + linkFetchXmlAccount.ToString();
                }
                else
                {
                    linkXML = linkFetchXmlContact.ToString() + linkFetchXmlAccount.ToString();
                }


                entity.Add(linkFetchXmlContact);
                entity.Add(linkFetchXmlAccount);
                tracing.Trace("added contact and account");
                XElement FilterElement = entity.Element("filter");
                if (FilterElement != null)
                {
                    FilterElement.Remove();
                    tracing.Trace("removed filter");
                }
                formatFetchXml = entity.ToString();

                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + formatFetchXml + "</fetch>";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// Works like the customer builder but joins on regardingobjectid with three outer links:
        /// contact (drasavancont), account (drasavanacc) and lead (alias map). Existing links with
        /// these names and aliases on regardingobjectid are removed first. The lead link enters the
        /// query only when lead metadata can be read. It is always part of linkXML, because that
        /// string is built before the check.
        /// </summary>
        private string GetFetchXMLForActivity(string viewFetchXml, string entityName, bool isViewSelected, ref string linkXML, Dictionary<int, string> entityMapFields, string linkTo, string titleField, string idField, ref ITracingService tracing, ref IOrganizationService service)
        {
            string formatFetchXml = string.Empty;
            string fetchQuery = string.Empty;
            string linkElement = string.Empty;
            XElement entity = null;
            try
            {
                if (isViewSelected)
                {
                    XElement fetchXML = XElement.Parse(viewFetchXml);
                    entity = fetchXML.Element("entity");
                }
                else
                {
                    entity = new XElement("entity", new XAttribute("name", entityName));
                }
                XElement[] titleAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",titleField))
                                                                };
                entity.AddFirst(titleAttribute);

                XElement[] idAttribute = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",idField))
                                                                };
                entity.AddFirst(idAttribute);

                XElement linkFetchXmlContact = new XElement("link-entity", new XAttribute("name", "contact"), new XAttribute("to", linkTo), new XAttribute("from", "contactid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavancont"));
                XElement resultContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "regardingobjectid" && el.Attribute("alias").Value == "drasavancont" && el.Attribute("name").Value == "contact");
                IEnumerable<XElement> attributeMemberOfCustomerContact;
                if (resultContact != null)
                {
                    tracing.Trace("inside resultContact");
                    attributeMemberOfCustomerContact = resultContact.Elements();
                    resultContact.Remove();
                }
                else
                {
                    tracing.Trace("Not found link entity for drasavancont: " + entity.ToString());
                }

                XElement linkFetchXmlAccount = new XElement("link-entity", new XAttribute("name", "account"), new XAttribute("to", linkTo), new XAttribute("from", "accountid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavanacc"));
                XElement resultAccount = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "regardingobjectid" && el.Attribute("alias").Value == "drasavanacc" && el.Attribute("name").Value == "account");
                if (resultAccount != null)
                {
                    tracing.Trace("inside resultAccount");
                    attributeMemberOfCustomerContact = resultAccount.Elements();
                    resultAccount.Remove();
                }
                else
                {
                    tracing.Trace("Not found link entity for drasavanacc: " + entity.ToString());
                }

                XElement linkFetchXmlLead = new XElement("link-entity", new XAttribute("name", "lead"), new XAttribute("to", linkTo), new XAttribute("from", "leadid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "map"));
                XElement resultlead = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "regardingobjectid" && el.Attribute("alias").Value == "map" && el.Attribute("name").Value == "lead");
                if (resultlead != null)
                {
                    tracing.Trace("inside resultlead");
                    attributeMemberOfCustomerContact = resultlead.Elements();
                    resultlead.Remove();
                }
                else
                {
                    tracing.Trace("Not found link entity for drasavanacc: " + entity.ToString());
                }

                int count = entityMapFields.Count;
                XElement[] linkentityAddressAttributes = new XElement[count];
                for (var index = 0; index < entityMapFields.Count; index++)
                {
                    linkentityAddressAttributes[index] = new XElement("attribute", new XAttribute("name", entityMapFields[index]));

                }
                linkFetchXmlContact.AddFirst(linkentityAddressAttributes);
                linkFetchXmlAccount.AddFirst(linkentityAddressAttributes);
                // The elements are copied again for the account and lead links, as in the customer
                // builder.
                linkFetchXmlLead.AddFirst(linkentityAddressAttributes);

                XElement linkElementFetchXml = entity.Element("link-entity");
                if (linkElementFetchXml != null)
                {
                    linkElement = linkElementFetchXml.ToString();
                }
                if (linkElement != null && linkElement != string.Empty)
                {
                    tracing.Trace("Found linkquery from view fetch xml: " + linkElement);
                    linkXML = linkElement.ToString() + linkFetchXmlContact.ToString() + linkFetchXmlAccount.ToString() + linkFetchXmlLead.ToString();
                }
                else
                {
                    linkXML = linkFetchXmlContact.ToString() + linkFetchXmlAccount.ToString() + linkFetchXmlLead.ToString();
                }

                // RetrieveEntity wraps every failure in a message containing "doesn't exist in
                // CRM", so any error reading lead metadata clears successRetrieve. The response
                // itself is not used.
                bool successRetrieve = true;
                try
                {
                    RetrieveEntityResponse leadresolutionTypeResponse = RetrieveEntity("lead", service);
                }
                catch(Exception C)
                {
                    if(C.Message.Contains("doesn't exist in CRM"))
                    {
                     successRetrieve = false;
                    }
                }
                entity.Add(linkFetchXmlContact);
                entity.Add(linkFetchXmlAccount);
                if (successRetrieve)
                {
                    entity.Add(linkFetchXmlLead);
                }
                tracing.Trace("added lead,contact and account");
                XElement FilterElement = entity.Element("filter");
                if (FilterElement != null)
                {
                    FilterElement.Remove();
                    tracing.Trace("removed filter");
                }
                formatFetchXml = entity.ToString();

                fetchQuery = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\">" + formatFetchXml + "</fetch>";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return fetchQuery;
        }

        /// <summary>
        /// Reads one attribute's metadata. Any failure, an unknown entity included, becomes "Linkto
        /// '&lt;attribute&gt;' attribute not find for &lt;entity&gt;." as a plain Exception, which
        /// CreateFetchXml turns into a plug-in error.
        /// </summary>
        private RetrieveAttributeResponse RetrieveEntityMetaData(string entityName, string attributeName, IOrganizationService service)
        {
            string request = string.Empty;
            RetrieveAttributeRequest retrieveAttributeRequest = null;
            RetrieveAttributeResponse retrieveAttributeResponse = null;
            try
            {
                retrieveAttributeRequest = new RetrieveAttributeRequest();
                retrieveAttributeRequest.EntityLogicalName = entityName;
                retrieveAttributeRequest.LogicalName = attributeName;
                retrieveAttributeResponse = (RetrieveAttributeResponse)service.Execute(retrieveAttributeRequest);
            }
            catch (Exception ex)
            {
                throw new Exception("Linkto '" + attributeName + "' attribute not find for " + entityName + ".");
            }
            return retrieveAttributeResponse;
        }

        private RetrieveEntityResponse RetrieveEntity(string entityName, IOrganizationService service)
        {
            RetrieveEntityRequest retrieveEntityRequest = null;
            RetrieveEntityResponse retrieveEntityResponse = null;
            try
            {
                retrieveEntityRequest = new RetrieveEntityRequest();
                // EntityFilters.All returns the attribute list together with the entity, which the
                // attribute checks and the display label need.
                retrieveEntityRequest.EntityFilters = EntityFilters.All;
                retrieveEntityRequest.LogicalName = entityName;
                retrieveEntityResponse = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
            }
            catch (Exception)
            {
                // Every failure is reported as the entity not existing. GetFetchXMLForActivity
                // relies on this exact wording to detect a missing lead entity.
                throw new InvalidPluginExecutionException("Entity with " + entityName + " name doesn't exist in CRM.");
            }
            return retrieveEntityResponse;
        }

        /// <summary>
        /// Returns the lorleza_entitymap rows whose lorleza_entityname equals entityName; callers
        /// only test whether the count is above zero.
        /// </summary>
        private EntityCollection getEntityMapRecords(string entityName, ref ITracingService tracing, IOrganizationService service)
        {
            EntityCollection entityMapRecords = null;
            try
            {
                // SecurityElement.Escape turns characters such as ' and < into XML entities, so a
                // quote in the name does not close the value attribute.
                var fetchXmlExecute = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>"
                                          + "<entity name='lorleza_entitymap'>"
                                          + "<attribute name='lorleza_entityname' />"
                                          + "<attribute name='lorleza_entitymapid' />"
                                          + "<filter type='and'>"
                                          + "<condition attribute='lorleza_entityname' operator='eq' value='" + System.Security.SecurityElement.Escape(entityName) + "' />"
                                          + "</filter>"
                                          + "</entity>"
                                          + "</fetch>";

                var fetchExpression = new FetchExpression(fetchXmlExecute);
                entityMapRecords = service.RetrieveMultiple(fetchExpression);
                tracing.Trace("Execute Query");
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return entityMapRecords;
        }
        /// <summary>
        /// Returns true when the view's root entity name equals entityName ignoring case. It
        /// returns false only for an empty or null view and throws "Entity Name and selected view
        /// does not match." otherwise. A view without an entity element or name attribute causes a
        /// null-reference error, and every error is rethrown as a plain Exception with its message.
        /// </summary>
        private bool matchEntityNames(string viewFetchXml, string entityName, ITracingService tracing)
        {
            bool result = false;
            string funcName = "matchEntityNames";
            tracing.Trace("In " + funcName);
            try
            {
                if (viewFetchXml != null && viewFetchXml != string.Empty)
                {
                    tracing.Trace("Found viewFetchXml");
                    XElement fetchXml = XElement.Parse(viewFetchXml);
                    XElement entityElement = fetchXml.Element("entity");
                    XAttribute attrEntityName = entityElement.Attribute("name");
                    tracing.Trace("attrEntityName " + attrEntityName);
                    if (attrEntityName.Value.ToString().ToLower() != entityName.ToLower())
                    {
                        result = false;
                        throw new Exception("Entity Name and selected view does not match.");
                    }
                    tracing.Trace("Entity name matches");
                    result = true;

                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// With a list of fields, CreateDashboardQuery rebuilds the query from the user query, the
        /// list and the view. That path reads lorleza_userquery and lorleza_viewfetchxml through
        /// the indexer, which throws when either is absent. Without a list the user query is
        /// returned unchanged, and with neither the result is empty.
        /// </summary>
        private string GetFetchXMLForDashboard(Entity dashboardRecord, Dictionary<int, string> entityMapFields, ITracingService tracing)
        {
            string result = string.Empty;
            string fnName = "GetFetchXMLForDashboard";
            tracing.Trace("In " + fnName);

            try
            {
                if (dashboardRecord.Attributes.Contains("lorleza_listoffields") && dashboardRecord.Attributes["lorleza_listoffields"] != null)
                {
                    tracing.Trace("Found lorleza_listoffields");
                    result = CreateDashboardQuery(dashboardRecord.Attributes["lorleza_userquery"].ToString(), dashboardRecord.Attributes["lorleza_listoffields"].ToString(), dashboardRecord.Attributes["lorleza_viewfetchxml"].ToString(), tracing);
                }
                else
                {
                    if (dashboardRecord.Attributes.Contains("lorleza_userquery") && dashboardRecord.Attributes["lorleza_userquery"] != null)
                    {
                        tracing.Trace("Setting the lorleza_userquery as lorleza_query");
                        result = dashboardRecord.Attributes["lorleza_userquery"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Merges the attributes named in a ';'-separated list into the user query. Each item needs
        /// at least three '|' parts, the second naming the attribute. A plain name goes onto the
        /// main entity unless it is already there outside link-entities. A dotted "alias.attr" goes
        /// onto a link built from the view link with that alias. Example:
        /// "Name|name|t;Parent|pa.name|t;" adds "name" to the entity and "name" to a link modeled
        /// on the view's link aliased "pa".
        /// </summary>
        private string CreateDashboardQuery(string lorleza_userQuery, string listofFields, string viewFetchXml, ITracingService tracing)
        {
            string resultValue = string.Empty;
            string fetchFinalXmlgenerated = string.Empty;
            string funcName = "CreateDashboardQuery";
            try
            {
                string Stringlist = listofFields;
                // TrimEnd drops trailing semicolons so no empty last item appears. An empty list
                // still splits into one empty item, which is skipped, and the body still builds
                // the result from the unchanged user query.
                string[] tooltipAttrColl = Stringlist.TrimEnd(';').Split(';');
                XElement fetchXML = XElement.Parse(lorleza_userQuery);
                var entityElement = fetchXML.Element("entity");

                tracing.Trace("tooltipAttrColl.Length: " + tooltipAttrColl.Length);

                if (tooltipAttrColl.Length > -1)
                {
                    foreach (var tooltipElem in tooltipAttrColl)
                    {
                        String[] tooltipElemArr = tooltipElem.Split('|');

                        tracing.Trace("tooltipElem: " + tooltipElem);
                        if (tooltipElemArr.Length > 2)
                        {
                            var tooltipAttrLogicalName = tooltipElemArr[1];

                            tracing.Trace("tooltipAttrLogicalName: " + tooltipAttrLogicalName);

                            var linkEntityQ = tooltipAttrLogicalName.Split('.');
                            if (linkEntityQ.Length > 1)
                            {
                                var aliasName = linkEntityQ[0];

                                tracing.Trace("aliasName: " + aliasName);

                                var attrNameAfterAlias = linkEntityQ[1];
                                // Both helpers parse the view again and return empty strings when
                                // no link has this alias. The resulting link then has an empty
                                // name and to, and a from of just "id".
                                var resultLinkTo = getLinkToAttribute(viewFetchXml, aliasName, tracing); var resultName = getEntityNameAttribute(viewFetchXml, aliasName, tracing);
                                // The branch depends on the alias text, not on the linked entity:
                                // an alias spelled account or contact in any case gets an inner
                                // link, and every other alias gets an outer one.
                                if (aliasName.ToLower() == "account" || aliasName.ToLower() == "contact")
                                {
                                    entityElement = insertUpdateAccountContactElement(entityElement, attrNameAfterAlias, resultName, resultLinkTo, aliasName, tracing);
                                }
                                else
                                {
                                    entityElement = insertUpdateOtherElement(entityElement, attrNameAfterAlias, resultName, resultLinkTo, aliasName, tracing);
                                }
                            }
                            else
                            {
                                if (entityElement != null)
                                {
                                    tracing.Trace("Found entityElement");
                                    IEnumerable<XAttribute> attrEntityName = entityElement.Attributes("name");
                                    String entityName = attrEntityName.First().Value;
                                    tracing.Trace("entityName: " + entityName);

                                    tracing.Trace("Creating xml for main entity");
                                    // Descendants also finds attributes inside link-entities. The
                                    // parent check ignores those, so a same-named attribute on a
                                    // linked entity does not stop this one being added.
                                    var resultEntity = entityElement.Descendants("attribute").FirstOrDefault(el => el.Attribute("name").Value == tooltipAttrLogicalName && el.Parent.Name != "link-entity");
                                    if (resultEntity == null)
                                    {
                                        tracing.Trace("resultEntity is null");
                                        if (tooltipAttrLogicalName != null)
                                        {
                                            XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                                            entityElement.AddFirst(tooltipAttr);
                                        }
                                    }
                                }
                            }

                        }
                        // The result is rebuilt after every item, so the returned value reflects
                        // all items processed. An exception on a later item discards it.
                        fetchFinalXmlgenerated = entityElement.ToString();

                        // Count and page are handled as in getQueryWithGroupingFields: count alone
                        // gets page 1, and page alone is dropped.
                        var attCount = fetchXML.Attributes("count");
                        var attPage = fetchXML.Attributes("page");
                        String xmlCountPage = String.Empty;

                        if (attCount != null && attCount.Count() > 0 && attCount.First().Value != string.Empty)
                        {
                            if (attPage != null && attPage.Count() > 0 && attPage.First().Value != string.Empty)
                            {
                                tracing.Trace("Found count " + attCount);
                                tracing.Trace("Found page " + attPage);
                                xmlCountPage = "count=\"" + attCount.First().Value + "\" page=\"" + attPage.First().Value + "\"";
                                tracing.Trace("Count XML: " + xmlCountPage);
                            }
                            else
                            {
                                tracing.Trace("Found count " + attCount);
                                xmlCountPage = "count=\"" + attCount.First().Value + "\" page=\"1\"";
                                tracing.Trace("Count XML: " + xmlCountPage);
                            }
                        }

                        resultValue = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"true\"  " + xmlCountPage + ">" + fetchFinalXmlgenerated + "</fetch>";
                    }
                }
            }
            catch (Exception ex)
            {
                // Same message replacement as checkUserQuery, so an unparsable user query reads
                // "Please provide a valid query."
                if (ex.Message == "Data at the root level is invalid. Line 1, position 1.")
                {
                    throw new Exception("Please provide a valid query.");
                }
                throw new Exception(ex.Message);
            }
            return resultValue;
        }

        /// <summary>
        /// Merges one attribute into an outer account link joined on customerid with alias
        /// drasavanacc. An existing customerid link with that alias, or failing that any account
        /// link on customerid, hands its children to the new link and is removed; the new attribute
        /// is placed before them. The rebuilt link is appended at the end of entity.
        /// </summary>
        private XElement insertUpdateAccountElement(XElement entity, String tooltipAttrLogicalName, ITracingService tracing)
        {
            tracing.Trace("In insertUpdateAccountElement");
            try
            {
                var linkAccount = new XElement("link-entity", new XAttribute("name", "account"), new XAttribute("to", "customerid"), new XAttribute("from", "accountid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavanacc"));
                var resultDrasavanAccount = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("alias").Value == "drasavanacc");
                if (resultDrasavanAccount != null)
                {
                    tracing.Trace("Found resultDrasavanAccount");
                    var attributeMemberOfCustomerAccount = resultDrasavanAccount.Elements();
                    // The children still have a parent here, so they are copied before the old
                    // link is removed.
                    linkAccount.AddFirst(attributeMemberOfCustomerAccount);
                    if (tooltipAttrLogicalName != null)
                    {
                        XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                        linkAccount.AddFirst(tooltipAttr);
                    }
                    resultDrasavanAccount.Remove();
                }
                else
                {
                    var resultAccount = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("name").Value == "account");
                    if (resultAccount != null)
                    {
                        tracing.Trace("Found resultAccount");
                        var attributeMemberOfCustomerAccount = resultAccount.Elements();
                        linkAccount.AddFirst(attributeMemberOfCustomerAccount);
                        if (tooltipAttrLogicalName != null)
                        {
                            XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                            linkAccount.AddFirst(tooltipAttr);
                        }
                        resultAccount.Remove();
                    }
                    else
                    {
                        if (tooltipAttrLogicalName != null)
                        {
                            XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                            linkAccount.AddFirst(tooltipAttr);
                            tracing.Trace("Added attribute");
                        }
                    }
                }

                entity.Add(linkAccount);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return entity;
        }
        /// <summary>
        /// Same merge as insertUpdateAccountElement, for a contact link with alias drasavancont.
        /// </summary>
        private XElement insertUpdateContactElement(XElement entity, String tooltipAttrLogicalName, ITracingService tracing)
        {
            tracing.Trace("In insertUpdateContactElement");
            try
            {
                var linkContact = new XElement("link-entity", new XAttribute("name", "contact"), new XAttribute("to", "customerid"), new XAttribute("from", "contactid"), new XAttribute("link-type", "outer"), new XAttribute("alias", "drasavancont"));
                var resultDrasavanContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("alias").Value == "drasavancont");
                if (resultDrasavanContact != null)
                {
                    tracing.Trace("Found resultDrasavanContact");
                    var attributeMemberOfCustomerContact = resultDrasavanContact.Elements();
                    linkContact.AddFirst(attributeMemberOfCustomerContact);
                    if (tooltipAttrLogicalName != null)
                    {
                        XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                        linkContact.AddFirst(tooltipAttr);
                    }
                    resultDrasavanContact.Remove();
                }
                else
                {
                    var resultContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("to").Value == "customerid" && el.Attribute("name").Value == "contact");
                    if (resultContact != null)
                    {
                        tracing.Trace("Found resultContact");
                        var attributeMemberOfCustomerContact = resultContact.Elements();
                        linkContact.AddFirst(attributeMemberOfCustomerContact);
                        if (tooltipAttrLogicalName != null)
                        {
                            XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                            linkContact.AddFirst(tooltipAttr);
                        }
                        resultContact.Remove();
                    }
                    else
                    {
                        if (tooltipAttrLogicalName != null)
                        {
                            XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                            linkContact.AddFirst(tooltipAttr);
                        }
                        tracing.Trace("Added attribute");
                    }
                }

                entity.Add(linkContact);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return entity;
        }

        /// <summary>
        /// Builds a link-entity with no link-type, which FetchXML treats as an inner join, joined
        /// from linkTo to the target name plus "id" under aliasname. An existing link with the same
        /// name and from hands over its children and is removed. Example: alias "contact" whose
        /// view link is name="contact" to="primarycontactid" gives from="contactid", with the new
        /// attribute first.
        /// </summary>
        private XElement insertUpdateAccountContactElement(XElement entity, String tooltipAttrLogicalName, String linkEntityName, String linkTo, String aliasname, ITracingService tracing)
        {
            string funName = "insertUpdateAccountContactElement";
            tracing.Trace("in :" + funName);
            try
            {
                var linkElem = new XElement("link-entity", new XAttribute("name", linkEntityName), new XAttribute("to", linkTo), new XAttribute("from", linkEntityName + "id"), new XAttribute("alias", aliasname));
                tracing.Trace("found :" + linkElem);
                // A candidate link without a from attribute, or without a name, makes Value throw;
                // the error is rethrown as a plain Exception.
                var resultAccountContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("to") != null && el.Attribute("from").Value == linkEntityName + "id" && el.Attribute("name").Value == linkEntityName);
                if (resultAccountContact != null)
                {
                    tracing.Trace("found :" + resultAccountContact);
                    var attrMemberOfCustomerAccountContact = resultAccountContact.Elements();
                    linkElem.AddFirst(attrMemberOfCustomerAccountContact);
                    resultAccountContact.Remove();
                }

                // The attribute is added on every call after any children have been carried over,
                // so it ends up first in the link.
                XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                linkElem.AddFirst(tooltipAttr);
                tracing.Trace("Added attribute");

                // The rebuilt link is appended last, so a merged link moves after the entity's
                // other children.
                entity.Add(linkElem);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return entity;
        }

        /// <summary>
        /// Same as insertUpdateAccountContactElement, but the link is outer and an existing link
        /// must also match the alias. Links to the same entity under other aliases are left alone.
        /// </summary>
        private XElement insertUpdateOtherElement(XElement entity, String tooltipAttrLogicalName, String linkEntityName, String linkTo, String aliasName, ITracingService tracing)
        {
            string funName = "insertUpdateOtherElement";
            tracing.Trace("in :" + funName);
            try
            {
                var linkElem = new XElement("link-entity", new XAttribute("name", linkEntityName), new XAttribute("to", linkTo), new XAttribute("from", linkEntityName + "id"), new XAttribute("link-type", "outer"), new XAttribute("alias", aliasName));
                tracing.Trace("found :" + linkElem);
                var resultAccountContact = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("from") != null && el.Attribute("from").Value == linkEntityName + "id" && el.Attribute("alias").Value == aliasName && el.Attribute("name").Value == linkEntityName);
                if (resultAccountContact != null)
                {
                    tracing.Trace("found :" + resultAccountContact);
                    var attrMemberOfCustomerAccountContact = resultAccountContact.Elements();
                    linkElem.AddFirst(attrMemberOfCustomerAccountContact);
                    resultAccountContact.Remove();
                }

                XElement[] tooltipAttr = new XElement[]{
                                                                 new   XElement("attribute",new XAttribute("name",tooltipAttrLogicalName))
                                                                };
                linkElem.AddFirst(tooltipAttr);
                tracing.Trace("Added attribute");

                entity.Add(linkElem);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return entity;
        }
        /// <summary>
        /// Returns the to attribute of the first link-entity at any depth whose alias equals
        /// aliasName, compared case-sensitively, or an empty string when none matches. A
        /// link-entity without an alias attribute makes the search throw.
        /// </summary>
        private String getLinkToAttribute(String viewFetchXml, String aliasName, ITracingService tracing)
        {
            String funName = "getLinkToAttribute";
            string resultAttr = string.Empty;
            tracing.Trace("In " + funName);
            try
            {
                XElement fetchXml = XElement.Parse(viewFetchXml);
                XElement entity = fetchXml.Element("entity");

                var resultLink = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("alias").Value == aliasName);
                if (resultLink != null)
                {
                    var attrResult = resultLink.Attributes("to");
                    resultAttr = attrResult.First().Value;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return resultAttr;
        }

        /// <summary>
        /// Same search as getLinkToAttribute, returning the matching link's name attribute instead
        /// of its to attribute.
        /// </summary>
        private String getEntityNameAttribute(String viewFetchXml, String aliasName, ITracingService tracing)
        {
            String funName = "getEntityNameAttribute";
            string resultEntity = string.Empty;
            tracing.Trace("In " + funName);
            try
            {
                XElement fetchXml = XElement.Parse(viewFetchXml);
                XElement entity = fetchXml.Element("entity");

                var resultLink = entity.Descendants("link-entity").FirstOrDefault(el => el.Attribute("alias").Value == aliasName);
                if (resultLink != null)
                {
                    var attrResult = resultLink.Attributes("name");
                    resultEntity = attrResult.First().Value;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return resultEntity;
        }
        /// <summary>
        /// Builds a JSON object that maps each language code to its display label. For example,
        /// codes 1033 and 1036 with labels "Account" and "Compte" give { "1033": "Account", "1036":
        /// "Compte"}. Labels are inserted verbatim.
        /// </summary>
        private string getJsonString(RetrieveEntityResponse entityResponse)
        {
            string jsonString = "";
            try
            {
                jsonString += "{";

                foreach (Microsoft.Xrm.Sdk.LocalizedLabel label in entityResponse.EntityMetadata.DisplayName.LocalizedLabels)
                {
                    jsonString += " \"" + label.LanguageCode + "\": \"" + label.Label + "\",";
                }
                // Removes the comma after the last pair. Execute reads label 0 before this runs,
                // so at least one pair exists and the character removed is always that comma.
                jsonString = jsonString.Substring(0, jsonString.Length - 1);
                jsonString += "}";
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            return jsonString;
        }
    }
}
