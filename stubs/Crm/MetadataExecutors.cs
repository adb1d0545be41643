// Part of the CRM stand-in: the metadata messages FakeXrmEasy does not execute, done on the organization's
// in-memory entity metadata.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using FakeXrmEasy.Extensions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Solralia.Stubs.Crm
{
    internal static class Relationships
    {
        public static OrganizationServiceFault Fault(string message)
        {
            return new OrganizationServiceFault { ErrorCode = -2147217150, Message = message };
        }

        public static RelationshipMetadataBase Find(Organization organization, string name)
        {
            foreach (var entity in organization.AllMetadata())
            {
                RelationshipMetadataBase found = (RelationshipMetadataBase)(entity.OneToManyRelationships ?? new OneToManyRelationshipMetadata[0]).FirstOrDefault(r => r.SchemaName == name)
                    ?? (entity.ManyToOneRelationships ?? new OneToManyRelationshipMetadata[0]).FirstOrDefault(r => r.SchemaName == name)
                    ?? (RelationshipMetadataBase)(entity.ManyToManyRelationships ?? new ManyToManyRelationshipMetadata[0]).FirstOrDefault(r => r.SchemaName == name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static EntityMetadata Entity(Organization organization, string name)
        {
            var metadata = organization.GetMetadata(name);
            if (metadata == null)
                throw new FaultException<OrganizationServiceFault>(Fault("Could not find an entity with name " + name), "Could not find an entity with name " + name);
            return metadata;
        }
    }

    public class CreateOneToManyExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is CreateOneToManyRequest; }
        public Type GetResponsibleRequestType() { return typeof(CreateOneToManyRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var create = (CreateOneToManyRequest)request;
            var organization = Organization.Of(ctx);
            var relationship = create.OneToManyRelationship;
            if (Relationships.Find(organization, relationship.SchemaName) != null)
                throw new FaultException<OrganizationServiceFault>(Relationships.Fault("A relationship named " + relationship.SchemaName + " already exists."), "A relationship named " + relationship.SchemaName + " already exists.");
            var referenced = Relationships.Entity(organization, relationship.ReferencedEntity);
            var referencing = Relationships.Entity(organization, relationship.ReferencingEntity);

            string lookupName = create.Lookup.SchemaName.ToLower();
            var lookup = Organization.NewAttribute(referencing.LogicalName, lookupName, "Lookup:" + referenced.LogicalName, create.Lookup.DisplayName?.LocalizedLabels.FirstOrDefault()?.Label ?? lookupName);
            referencing.SetAttributeCollection(referencing.Attributes.Concat(new[] { lookup }).ToArray());
            relationship.ReferencingAttribute = lookupName;
            relationship.ReferencedAttribute = referenced.PrimaryIdAttribute;
            relationship.MetadataId = Guid.NewGuid();

            referencing.SetSealedPropertyValue("ManyToOneRelationships", (referencing.ManyToOneRelationships ?? new OneToManyRelationshipMetadata[0]).Concat(new[] { relationship }).ToArray());
            organization.SetMetadata(referencing);
            referenced = Relationships.Entity(organization, relationship.ReferencedEntity);
            referenced.SetSealedPropertyValue("OneToManyRelationships", (referenced.OneToManyRelationships ?? new OneToManyRelationshipMetadata[0]).Concat(new[] { relationship }).ToArray());
            organization.SetMetadata(referenced);

            organization.MetadataLog.Add("created 1:N " + relationship.SchemaName + ": " + referenced.LogicalName + " -> " + referencing.LogicalName + "." + lookupName);
            var response = new CreateOneToManyResponse();
            response.Results["RelationshipId"] = relationship.MetadataId.Value;
            response.Results["AttributeId"] = lookup.MetadataId.Value;
            return response;
        }
    }

    public class DeleteRelationshipExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is DeleteRelationshipRequest; }
        public Type GetResponsibleRequestType() { return typeof(DeleteRelationshipRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            string name = ((DeleteRelationshipRequest)request).Name;
            var organization = Organization.Of(ctx);
            if (Relationships.Find(organization, name) == null)
                throw new FaultException<OrganizationServiceFault>(Relationships.Fault("Could not find a relationship named " + name), "Could not find a relationship named " + name);
            foreach (var entity in organization.AllMetadata())
            {
                var manyToOne = entity.ManyToOneRelationships ?? new OneToManyRelationshipMetadata[0];
                var removed = manyToOne.Where(r => r.SchemaName == name).ToList();
                var oneToMany = entity.OneToManyRelationships ?? new OneToManyRelationshipMetadata[0];
                var manyToMany = entity.ManyToManyRelationships ?? new ManyToManyRelationshipMetadata[0];
                if (removed.Count == 0 && !oneToMany.Any(r => r.SchemaName == name) && !manyToMany.Any(r => r.SchemaName == name))
                    continue;
                entity.SetSealedPropertyValue("ManyToOneRelationships", manyToOne.Where(r => r.SchemaName != name).ToArray());
                entity.SetSealedPropertyValue("OneToManyRelationships", oneToMany.Where(r => r.SchemaName != name).ToArray());
                entity.SetSealedPropertyValue("ManyToManyRelationships", manyToMany.Where(r => r.SchemaName != name).ToArray());
                if (removed.Count > 0)
                    entity.SetAttributeCollection(entity.Attributes.Where(a => !removed.Any(r => r.ReferencingAttribute == a.LogicalName)).ToArray());
                organization.SetMetadata(entity);
            }
            organization.MetadataLog.Add("deleted relationship " + name);
            return new DeleteRelationshipResponse();
        }
    }

    public class RetrieveRelationshipExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is RetrieveRelationshipRequest; }
        public Type GetResponsibleRequestType() { return typeof(RetrieveRelationshipRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            string name = ((RetrieveRelationshipRequest)request).Name;
            var found = Relationships.Find(Organization.Of(ctx), name);
            if (found == null)
                throw new FaultException<OrganizationServiceFault>(Relationships.Fault("Could not find a relationship named " + name), "Could not find a relationship named " + name);
            var response = new RetrieveRelationshipResponse();
            response.Results["RelationshipMetadata"] = found;
            return response;
        }
    }

    public class RetrieveEntityExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is RetrieveEntityRequest; }
        public Type GetResponsibleRequestType() { return typeof(RetrieveEntityRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var response = new RetrieveEntityResponse();
            response.Results["EntityMetadata"] = Relationships.Entity(Organization.Of(ctx), ((RetrieveEntityRequest)request).LogicalName);
            return response;
        }
    }
}
