// Part of the CRM stand-in: CRM refuses a record whose number columns are given a value of another type (a
// Float column takes a double, a Decimal column a decimal, ...), which FakeXrmEasy stores as it comes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FakeXrmEasy.Abstractions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Solralia.Stubs.Crm
{
    internal static class AttributeTypes
    {
        private static readonly Dictionary<AttributeTypeCode, Type> Numbers = new Dictionary<AttributeTypeCode, Type>
        {
            [AttributeTypeCode.Double] = typeof(double), [AttributeTypeCode.Decimal] = typeof(decimal),
            [AttributeTypeCode.Integer] = typeof(int), [AttributeTypeCode.BigInt] = typeof(long), [AttributeTypeCode.Money] = typeof(Money)
        };

        /// <summary>The request, once the number values of the record it creates or updates have their columns' types.</summary>
        public static OrganizationRequest Checked(IXrmFakedContext context, OrganizationRequest request)
        {
            var record = (request as CreateRequest)?.Target ?? (request as UpdateRequest)?.Target;
            var metadata = record == null ? null : Organization.Of(context).GetMetadata(record.LogicalName);
            foreach (var pair in record?.Attributes ?? new AttributeCollection())
            {
                var attribute = metadata?.Attributes?.FirstOrDefault(a => a.LogicalName == pair.Key);
                Type expected;
                if (pair.Value != null && attribute?.AttributeType != null && Numbers.TryGetValue(attribute.AttributeType.Value, out expected) && pair.Value.GetType() != expected)
                {
                    string message = "Incorrect type of attribute value " + pair.Value.GetType().FullName;
                    throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { ErrorCode = -2147220989, Message = message }, message);
                }
            }
            return request;
        }
    }
}
