// Stand-in for the Dynamics CRM server: an in-memory organization on FakeXrmEasy, seeded from a JSON file of
// entity metadata and records. FakeXrmEasy is used under its RPL-1.5 licence (FakeXrmEasyLicense.RPL_1_5).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using FakeXrmEasy;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Integrity;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace Solralia.Stubs.Crm
{
    /// <summary>An in-memory organization: records, entity metadata, and the executors for messages FakeXrmEasy lacks.</summary>
    public class Organization
    {
        public XrmFakedContext Context { get; private set; }
        public IOrganizationService Service { get; private set; }
        public string Name { get; set; } = "solralia";

        /// <summary>The client id and secret, or user and password, that `serve` issues tokens to.</summary>
        public JsonNode SignIn { get; set; }

        /// <summary>What the metadata executors changed, in order.</summary>
        public List<string> MetadataLog { get; } = new List<string>();

        /// <summary>The folder of the seed whose records are being read: {"file"} values are relative to it.</summary>
        private string seedFolder;

        public Organization()
        {
            var builder = MiddlewareBuilder.New()
                .AddCrud(new IntegrityOptions { ValidateEntityReferences = false })
                .AddFakeMessageExecutors(typeof(FakeXrmEasy.FakeMessageExecutors.WhoAmIRequestExecutor).Assembly)
                .AddFakeMessageExecutors(typeof(Organization).Assembly)
                .AddGenericFakeMessageExecutors(typeof(Organization).Assembly)
                .Use(next => (context, request) => FormattedValues(next(context, request)))
                .Use(next => (context, request) => next(context, AttributeTypes.Checked(context, request)))
                .Use(next => (context, request) => next(context, Ids(Defaults(request))))
                .Use(next => (context, request) => ColumnAliases.Apply(request, next(context, request)))
                .Use(next => (context, request) => Queries.WithPrimaryKeys(this, next(context, Queries.Translated(request))))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5);
            Context = (XrmFakedContext)builder.Build();
            Context.SetProperty(this);
            Service = Context.GetOrganizationService();
        }

        public static Organization Load(string seedPath)
        {
            var organization = new Organization();
            if (seedPath != null)
                organization.Seed(JsonNode.Parse(File.ReadAllText(seedPath)), Path.GetDirectoryName(Path.GetFullPath(seedPath)));
            return organization;
        }

        public static Organization Of(IXrmFakedContext context)
        {
            return ((XrmFakedContext)context).GetProperty<Organization>();
        }

        /// <summary>Seed: { "include": [other seed files], "entities": [metadata; with "extend": true, attributes and relationships added to an entity already defined], "records": [records] }.</summary>
        public void Seed(JsonNode seed, string folder)
        {
            foreach (var include in (seed["include"] as JsonArray) ?? new JsonArray())
            {
                string path = Path.Combine(folder, (string)include);
                Seed(JsonNode.Parse(File.ReadAllText(path)), Path.GetDirectoryName(path));
            }
            if (seed["signIn"] != null)
                SignIn = seed["signIn"].DeepClone();
            var metadata = new List<EntityMetadata>();
            foreach (var node in (seed["entities"] as JsonArray) ?? new JsonArray())
                metadata.Add((bool?)node["extend"] == true ? Extend(ToMetadata(node)) : ToMetadata(node));
            foreach (var entity in metadata)
            {
                SetMetadata(entity);
                foreach (var privilege in entity.Privileges ?? new SecurityPrivilegeMetadata[0])
                    if (!Context.ContainsEntity("privilege", privilege.PrivilegeId))
                        Context.AddEntity(new Entity("privilege", privilege.PrivilegeId) { ["privilegeid"] = privilege.PrivilegeId, ["name"] = privilege.Name, ["accessright"] = (int)privilege.PrivilegeType });
            }
            foreach (var node in (seed["entities"] as JsonArray) ?? new JsonArray())
            {
                foreach (var relationship in (node["manyToMany"] as JsonArray) ?? new JsonArray())
                    AddManyToMany(relationship);
                foreach (var relationship in ((node["relationships"] as JsonArray) ?? new JsonArray()).Where(r => Context.GetRelationship((string)r["schemaName"]) == null))
                    Context.AddRelationship((string)relationship["schemaName"], new XrmFakedRelationship((string)relationship["referencingAttribute"], (string)relationship["referencedAttribute"], (string)relationship["referencingEntity"], (string)relationship["referencedEntity"]));
            }

            var records = new List<Entity>();
            seedFolder = folder;
            foreach (var node in (seed["records"] as JsonArray) ?? new JsonArray())
                records.Add(ToEntity(node));
            foreach (var record in records)
            {
                if (record.Id == Guid.Empty)
                    record.Id = Guid.NewGuid();
                Context.AddEntityWithDefaults(record, true);
            }
        }

        #region Metadata

        public EntityMetadata GetMetadata(string logicalName)
        {
            return Context.CreateMetadataQuery().FirstOrDefault(m => m.LogicalName == logicalName);
        }

        public IEnumerable<EntityMetadata> AllMetadata()
        {
            return Context.CreateMetadataQuery().ToList();
        }

        public void SetMetadata(EntityMetadata metadata)
        {
            if (GetMetadata(metadata.LogicalName) == null)
                Context.InitializeMetadata(metadata);
            else
                Context.SetEntityMetadata(metadata);
        }

        /// <summary>An entity's metadata with the attributes and 1:N relationships that a seed's "extend" entry adds to it.</summary>
        private EntityMetadata Extend(EntityMetadata added)
        {
            var entity = GetMetadata(added.LogicalName) ?? throw new InvalidDataException("No entity " + added.LogicalName + " to extend");
            entity.SetAttributeCollection(entity.Attributes.Concat(added.Attributes.Where(a => entity.Attributes.All(e => e.LogicalName != a.LogicalName))).ToArray());
            entity.SetSealedPropertyValue("OneToManyRelationships", (entity.OneToManyRelationships ?? new OneToManyRelationshipMetadata[0]).Concat(added.OneToManyRelationships).ToArray());
            entity.SetSealedPropertyValue("ManyToOneRelationships", (entity.ManyToOneRelationships ?? new OneToManyRelationshipMetadata[0]).Concat(added.ManyToOneRelationships).ToArray());
            return entity;
        }

        private EntityMetadata ToMetadata(JsonNode node)
        {
            string logicalName = (string)node["logicalName"];
            var metadata = new EntityMetadata { LogicalName = logicalName, SchemaName = (string)node["schemaName"] ?? logicalName };
            string display = (string)node["displayName"] ?? logicalName;
            metadata.DisplayName = new Label(new LocalizedLabel(display, 1033), new[] { new LocalizedLabel(display, 1033) });
            metadata.DisplayCollectionName = new Label((string)node["displayCollectionName"] ?? display + "s", 1033);
            metadata.SetSealedPropertyValue("PrimaryIdAttribute", (string)node["primaryId"] ?? logicalName + "id");
            metadata.SetSealedPropertyValue("PrimaryNameAttribute", (string)node["primaryName"] ?? "name");
            metadata.SetSealedPropertyValue("ObjectTypeCode", (int?)node["objectTypeCode"] ?? 10000 + Math.Abs(logicalName.GetHashCode() % 10000));
            metadata.SetSealedPropertyValue("IsCustomEntity", logicalName.Contains("_"));
            metadata.SetSealedPropertyValue("MetadataId", (Guid?)Guid.NewGuid());
            metadata.SetSealedPropertyValue("IsActivity", (bool?)((bool?)node["isActivity"] ?? false));
            var ownership = (OwnershipTypes)Enum.Parse(typeof(OwnershipTypes), (string)node["ownershipType"] ?? "UserOwned");
            metadata.SetSealedPropertyValue("OwnershipType", (OwnershipTypes?)ownership);
            if (ownership == OwnershipTypes.UserOwned || ownership == OwnershipTypes.TeamOwned)
                metadata.SetSealedPropertyValue("Privileges", new[] { PrivilegeType.Create, PrivilegeType.Read, PrivilegeType.Write, PrivilegeType.Delete, PrivilegeType.Assign, PrivilegeType.Share, PrivilegeType.Append, PrivilegeType.AppendTo }
                    .Select(type => NewPrivilege(type, "prv" + type + metadata.SchemaName)).ToArray());

            var attributes = new List<AttributeMetadata>();
            attributes.Add(NewAttribute(logicalName, metadata.PrimaryIdAttribute, "Uniqueidentifier", metadata.PrimaryIdAttribute));
            foreach (var pair in (node["attributes"] as JsonObject) ?? new JsonObject())
            {
                string type = pair.Value is JsonObject described ? (string)described["type"] : (string)pair.Value;
                string displayName = pair.Value is JsonObject named ? (string)named["displayName"] : null;
                attributes.Add(NewAttribute(logicalName, pair.Key, type, displayName ?? pair.Key));
                if (pair.Value is JsonObject listed && listed["options"] is JsonObject options && attributes.Last() is EnumAttributeMetadata list)
                    list.OptionSet = new OptionSetMetadata(new OptionMetadataCollection(options.Select(o => new OptionMetadata(new Label((string)o.Value, 1033), int.Parse(o.Key))).ToList()));
                if (pair.Value is JsonObject withDefault && withDefault["default"] != null && attributes.Last() is PicklistAttributeMetadata picklist)
                    picklist.DefaultFormValue = (int)withDefault["default"];
            }
            // Every table has CRM's own columns.
            foreach (var standard in new Dictionary<string, string> { ["createdon"] = "DateTime", ["modifiedon"] = "DateTime", ["createdby"] = "Lookup:systemuser", ["modifiedby"] = "Lookup:systemuser", ["ownerid"] = "Owner:systemuser,team", ["owninguser"] = "Lookup:systemuser", ["owningteam"] = "Lookup:team", ["owningbusinessunit"] = "Lookup:businessunit", ["statecode"] = "State", ["statuscode"] = "Status", ["versionnumber"] = "BigInt" })
                if (!attributes.Any(a => a.LogicalName == standard.Key))
                    attributes.Add(NewAttribute(logicalName, standard.Key, standard.Value, standard.Key));
            metadata.SetAttributeCollection(attributes);

            var oneToMany = new List<OneToManyRelationshipMetadata>();
            var manyToOne = new List<OneToManyRelationshipMetadata>();
            foreach (var relationship in (node["relationships"] as JsonArray) ?? new JsonArray())
            {
                var item = new OneToManyRelationshipMetadata
                {
                    SchemaName = (string)relationship["schemaName"],
                    ReferencedEntity = (string)relationship["referencedEntity"],
                    ReferencingEntity = (string)relationship["referencingEntity"],
                    ReferencedAttribute = (string)relationship["referencedAttribute"],
                    ReferencingAttribute = (string)relationship["referencingAttribute"],
                    CascadeConfiguration = new CascadeConfiguration { Assign = CascadeType.NoCascade, Delete = CascadeType.RemoveLink, Merge = CascadeType.NoCascade,
                        Reparent = CascadeType.NoCascade, Share = CascadeType.NoCascade, Unshare = CascadeType.NoCascade }
                };
                foreach (var cascade in (relationship["cascade"] as JsonObject) ?? new JsonObject())
                    typeof(CascadeConfiguration).GetProperty(cascade.Key).SetValue(item.CascadeConfiguration, Enum.Parse(typeof(CascadeType), (string)cascade.Value));
                (item.ReferencingEntity == logicalName ? manyToOne : oneToMany).Add(item);
            }
            metadata.SetSealedPropertyValue("OneToManyRelationships", oneToMany.ToArray());
            metadata.SetSealedPropertyValue("ManyToOneRelationships", manyToOne.ToArray());

            var manyToMany = new List<ManyToManyRelationshipMetadata>();
            foreach (var relationship in (node["manyToMany"] as JsonArray) ?? new JsonArray())
                manyToMany.Add(ToManyToMany(relationship));
            metadata.SetSealedPropertyValue("ManyToManyRelationships", manyToMany.ToArray());
            return metadata;
        }

        private static SecurityPrivilegeMetadata NewPrivilege(PrivilegeType type, string name)
        {
            var privilege = (SecurityPrivilegeMetadata)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(SecurityPrivilegeMetadata));
            foreach (var pair in new Dictionary<string, object> { ["PrivilegeType"] = type, ["Name"] = name, ["PrivilegeId"] = PrivilegeId(name), ["CanBeLocal"] = true, ["CanBeBasic"] = true, ["CanBeDeep"] = true, ["CanBeGlobal"] = true })
                typeof(SecurityPrivilegeMetadata).GetProperty(pair.Key).SetValue(privilege, pair.Value);
            return privilege;
        }

        /// <summary>The id of a privilege, the same in every run.</summary>
        public static Guid PrivilegeId(string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
        }

        private static ManyToManyRelationshipMetadata ToManyToMany(JsonNode relationship)
        {
            return new ManyToManyRelationshipMetadata
            {
                SchemaName = (string)relationship["schemaName"],
                Entity1LogicalName = (string)relationship["entity1"],
                Entity2LogicalName = (string)relationship["entity2"],
                IntersectEntityName = (string)relationship["intersect"] ?? (string)relationship["schemaName"],
                Entity1IntersectAttribute = (string)relationship["entity1Attribute"] ?? (string)relationship["entity1"] + "id",
                Entity2IntersectAttribute = (string)relationship["entity2Attribute"] ?? (string)relationship["entity2"] + "id"
            };
        }

        private void AddManyToMany(JsonNode node)
        {
            var relationship = ToManyToMany(node);
            Context.AddRelationship(relationship.SchemaName, new XrmFakedRelationship(relationship.IntersectEntityName,
                relationship.Entity1IntersectAttribute, relationship.Entity2IntersectAttribute,
                relationship.Entity1LogicalName, relationship.Entity2LogicalName));
        }

        public static AttributeMetadata NewAttribute(string entityName, string logicalName, string type, string displayName)
        {
            string[] parts = (type ?? "String").Split(':');
            AttributeMetadata attribute;
            switch (parts[0])
            {
                case "Memo": attribute = new MemoAttributeMetadata(); break;
                case "Integer": attribute = new IntegerAttributeMetadata(); break;
                case "BigInt": attribute = new BigIntAttributeMetadata(); break;
                case "Decimal": attribute = new DecimalAttributeMetadata(); break;
                case "Double": attribute = new DoubleAttributeMetadata(); break;
                case "Money": attribute = new MoneyAttributeMetadata(); break;
                case "Boolean": attribute = new BooleanAttributeMetadata(); break;
                case "DateTime": attribute = new DateTimeAttributeMetadata(); break;
                case "Picklist": attribute = new PicklistAttributeMetadata(); break;
                case "MultiSelectPicklist": attribute = new MultiSelectPicklistAttributeMetadata(); break;
                case "State": attribute = new StateAttributeMetadata(); break;
                case "Status": attribute = new StatusAttributeMetadata(); break;
                case "Uniqueidentifier": attribute = new UniqueIdentifierAttributeMetadata(); break;
                case "Lookup":
                case "Customer":
                case "Owner":
                    attribute = new LookupAttributeMetadata { Targets = parts.Length > 1 ? parts[1].Split(',') : new string[0] };
                    break;
                default: attribute = new StringAttributeMetadata(); break;
            }
            attribute.LogicalName = logicalName;
            attribute.SchemaName = logicalName;
            attribute.DisplayName = new Label(displayName, 1033);
            attribute.SetSealedPropertyValue("EntityLogicalName", entityName);
            attribute.SetSealedPropertyValue("MetadataId", (Guid?)Guid.NewGuid());
            attribute.SetSealedPropertyValue("AttributeType", (AttributeTypeCode?)Enum.Parse(typeof(AttributeTypeCode), parts[0] == "MultiSelectPicklist" ? "Virtual" : parts[0]));
            attribute.SetSealedPropertyValue("IsCustomAttribute", logicalName.Contains("_"));
            return attribute;
        }

        /// <summary>The option labels CRM returns with the records it retrieves, from the option sets of the seed's metadata.</summary>
        private OrganizationResponse FormattedValues(OrganizationResponse response)
        {
            var records = response.Results.Values.OfType<Entity>().Concat(response.Results.Values.OfType<EntityCollection>().SelectMany(c => c.Entities));
            foreach (var record in records)
                foreach (var pair in record.Attributes.Where(a => a.Value is OptionSetValue && !record.FormattedValues.Contains(a.Key)).ToList())
                {
                    var list = GetMetadata(record.LogicalName)?.Attributes?.FirstOrDefault(a => a.LogicalName == pair.Key) as EnumAttributeMetadata;
                    var option = list?.OptionSet?.Options.FirstOrDefault(o => o.Value == ((OptionSetValue)pair.Value).Value);
                    if (option != null)
                        record.FormattedValues[pair.Key] = option.Label.LocalizedLabels[0].Label;
                }
            return response;
        }

        /// <summary>A record created without an option set value gets the option set's default, as CRM gives it ({"type":"Picklist","default":n}).</summary>
        private OrganizationRequest Defaults(OrganizationRequest request)
        {
            if (request is Microsoft.Xrm.Sdk.Messages.CreateRequest create && create.Target != null)
                foreach (var picklist in (GetMetadata(create.Target.LogicalName)?.Attributes ?? new AttributeMetadata[0]).OfType<PicklistAttributeMetadata>()
                    .Where(p => p.DefaultFormValue != null && !create.Target.Contains(p.LogicalName)))
                    create.Target[picklist.LogicalName] = new OptionSetValue(picklist.DefaultFormValue.Value);
            return request;
        }

        /// <summary>A query's condition on a unique identifier or a lookup may give the id as text, which CRM reads as the id.</summary>
        private OrganizationRequest Ids(OrganizationRequest request)
        {
            if (request is Microsoft.Xrm.Sdk.Messages.RetrieveMultipleRequest retrieve && retrieve.Query is Microsoft.Xrm.Sdk.Query.QueryExpression query)
                Ids(query.EntityName, query.Criteria);
            return request;
        }

        private void Ids(string entityName, Microsoft.Xrm.Sdk.Query.FilterExpression filter)
        {
            var ids = (GetMetadata(entityName)?.Attributes ?? new AttributeMetadata[0])
                .Where(a => a.AttributeType == AttributeTypeCode.Uniqueidentifier || a.AttributeType == AttributeTypeCode.Lookup).Select(a => a.LogicalName).ToList();
            foreach (var condition in filter.Conditions.Where(c => ids.Contains(c.AttributeName)))
                for (int i = 0; i < condition.Values.Count; i++)
                    if (condition.Values[i] is string text && Guid.TryParse(text, out Guid id))
                        condition.Values[i] = id;
            foreach (var child in filter.Filters)
                Ids(entityName, child);
        }

        #endregion

        #region Records and values

        /// <summary>A record: { "logicalName", "id", attribute: value, ... }.</summary>
        public Entity ToEntity(JsonNode node)
        {
            var entity = new Entity((string)node["logicalName"]);
            if (node["id"] != null)
                entity.Id = Guid.Parse((string)node["id"]);
            var metadata = GetMetadata(entity.LogicalName);
            foreach (var pair in node.AsObject())
            {
                if (pair.Key == "logicalName" || pair.Key == "id")
                    continue;
                var attribute = metadata?.Attributes?.FirstOrDefault(a => a.LogicalName == pair.Key);
                entity[pair.Key] = ToValue(pair.Value, attribute?.AttributeType);
            }
            return entity;
        }

        /// <summary>
        /// A value: a string, bool or number, coerced to the attribute's type where the metadata gives one, or a tagged
        /// object: {"ref":entity,"id":..,"name":..}, {"option":n}, {"options":[..]}, {"money":n}, {"decimal":n},
        /// {"double":n}, {"long":n}, {"date":".."}, {"guid":".."}, {"guids":[..]}, {"privilege":name} (its id), {"entity":{record}}, {"entities":[records]},
        /// {"refs":[references]}, {"file":path} (a file's base64), {"principal":{ref},"accessMask":"ReadAccess, WriteAccess"} (a PrincipalAccess).
        /// </summary>
        public object ToValue(JsonNode node, AttributeTypeCode? type = null)
        {
            if (node == null)
                return null;
            if (node is JsonObject tagged)
            {
                if (tagged["ref"] != null)
                    return new EntityReference((string)tagged["ref"], Guid.Parse((string)tagged["id"])) { Name = (string)tagged["name"] };
                if (tagged["option"] != null) return new OptionSetValue((int)tagged["option"]);
                if (tagged["options"] != null) return new OptionSetValueCollection(tagged["options"].AsArray().Select(o => new OptionSetValue((int)o)).ToList());
                if (tagged["money"] != null) return new Money((decimal)tagged["money"]);
                if (tagged["decimal"] != null) return (decimal)tagged["decimal"];
                if (tagged["double"] != null) return (double)tagged["double"];
                if (tagged["long"] != null) return (long)tagged["long"];
                if (tagged["date"] != null) return DateTime.Parse((string)tagged["date"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                if (tagged["guid"] != null) return Guid.Parse((string)tagged["guid"]);
                if (tagged["privilege"] != null) return PrivilegeId((string)tagged["privilege"]);
                if (tagged["guids"] != null) return tagged["guids"].AsArray().Select(g => Guid.Parse((string)g)).ToArray();
                if (tagged["entity"] != null) return ToEntity(tagged["entity"]);
                if (tagged["entities"] != null) return new EntityCollection(tagged["entities"].AsArray().Select(ToEntity).ToList());
                if (tagged["refs"] != null) return new EntityReferenceCollection(tagged["refs"].AsArray().Select(r => (EntityReference)ToValue(r)).ToList());
                // {"file":path}: the base64 of a file, its path relative to the seed (a web resource's content).
                if (tagged["file"] != null) return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(seedFolder ?? "", (string)tagged["file"])));
                if (tagged["principal"] != null) return new Microsoft.Crm.Sdk.Messages.PrincipalAccess { Principal = (EntityReference)ToValue(tagged["principal"]),
                    AccessMask = (Microsoft.Crm.Sdk.Messages.AccessRights)Enum.Parse(typeof(Microsoft.Crm.Sdk.Messages.AccessRights), (string)tagged["accessMask"]) };
                throw new InvalidDataException("Unknown value: " + node.ToJsonString());
            }
            var value = node.AsValue();
            switch (type)
            {
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    return new OptionSetValue((int)value);
                case AttributeTypeCode.Money: return new Money((decimal)value);
                case AttributeTypeCode.Decimal: return (decimal)value;
                case AttributeTypeCode.Double: return (double)value;
                case AttributeTypeCode.BigInt: return (long)value;
                case AttributeTypeCode.Integer: return (int)value;
                case AttributeTypeCode.DateTime: return DateTime.Parse((string)value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                case AttributeTypeCode.Uniqueidentifier: return Guid.Parse((string)value);
            }
            switch (value.GetValueKind())
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    int integer;
                    if (value.TryGetValue(out integer)) return integer;
                    return (double)value;
                default: return (string)value;
            }
        }

        /// <summary>Every record in the organization, by logical name and id.</summary>
        public Dictionary<(string, Guid), Entity> Snapshot()
        {
            var db = typeof(XrmFakedContext).GetProperty("Db", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Context);
            var tables = (System.Collections.IDictionary)db.GetType().GetField("_tables", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(db);
            var records = new Dictionary<(string, Guid), Entity>();
            foreach (string name in tables.Keys.Cast<string>().ToList())
                foreach (var entity in Context.CreateQuery(name))
                    records[(name, entity.Id)] = entity;
            return records;
        }

        #endregion
    }
}
