// Part of the CRM stand-in: CRM's document generation and e-mail template messages, which FakeXrmEasy does not execute
// (its own ExportPdfDocument answers an empty file). CRM renders a Word template with the record's data; here a plain
// renderer writes the template's name and the record's values into a small valid .docx (SetWordTemplate, as a note on
// the record) or .pdf (ExportPdfDocument), and InstantiateTemplate puts the record's values into an e-mail template's
// {!entity:attribute;default} fields. SendEmail is FakeXrmEasy's.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.FakeMessageExecutors;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Solralia.Stubs.Crm
{
    internal static class Documents
    {
        private static readonly HashSet<string> SystemFields = new HashSet<string> { "createdon", "modifiedon", "createdby", "modifiedby", "versionnumber", "owningbusinessunit", "owninguser", "statecode", "statuscode" };

        /// <summary>The text of an attribute value as a document shows it.</summary>
        public static string Text(Entity record, string attribute)
        {
            if (!record.Contains(attribute) || record[attribute] == null)
                return "";
            if (record.FormattedValues.Contains(attribute))
                return record.FormattedValues[attribute];
            var value = record[attribute];
            if (value is EntityReference reference)
                return reference.Name ?? reference.Id.ToString();
            return Scenario.Format(value);
        }

        /// <summary>The lines CRM's renderer would fill in: the template's name, then the record's values.</summary>
        public static List<string> Lines(IXrmFakedContext ctx, EntityReference template, IEnumerable<EntityReference> records)
        {
            var service = ctx.GetOrganizationService();
            var lines = new List<string> { Convert.ToString(service.Retrieve(template.LogicalName, template.Id, new ColumnSet("name"))["name"]) };
            foreach (var reference in records)
            {
                var record = service.Retrieve(reference.LogicalName, reference.Id, new ColumnSet(true));
                lines.AddRange(record.Attributes.Where(a => !(a.Value is Guid) && !SystemFields.Contains(a.Key)).OrderBy(a => a.Key).Select(a => a.Key + ": " + Text(record, a.Key)));
            }
            return lines;
        }

        public static byte[] Docx(IEnumerable<string> lines)
        {
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
                ["word/document.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(lines.Select(line => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(line) + "</w:t></w:r></w:p>")) + "</w:body></w:document>"
            };
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                        writer.Write(part.Value);
            return stream.ToArray();
        }

        public static byte[] Pdf(IEnumerable<string> lines)
        {
            string text = "BT /F1 11 Tf 14 TL 56 780 Td " + string.Concat(lines.Select(line => "(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.Latin1.GetByteCount(text) + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }

    /// <summary>SetWordTemplate: generates the Word document of a template for a record and attaches it as a note.</summary>
    public class SetWordTemplateExecutor : IGenericFakeMessageExecutor
    {
        public string GetRequestName() { return "SetWordTemplate"; }
        public bool CanExecute(OrganizationRequest request) { return request.RequestName == GetRequestName(); }
        public Type GetResponsibleRequestType() { return typeof(OrganizationRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var target = (EntityReference)request["Target"];
            var template = (EntityReference)request["SelectedTemplate"];
            var lines = Documents.Lines(ctx, template, new[] { target });
            ctx.GetOrganizationService().Create(new Entity("annotation")
            {
                ["objectid"] = target,
                ["objecttypecode"] = target.LogicalName,
                ["filename"] = lines[0] + ".docx",
                ["mimetype"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ["documentbody"] = Convert.ToBase64String(Documents.Docx(lines)),
                ["isdocument"] = true
            });
            return new OrganizationResponse { ResponseName = GetRequestName() };
        }
    }

    /// <summary>ExportPdfDocument: the PDF of a template for the selected records of one entity.</summary>
    public class ExportPdfDocumentExecutor : IGenericFakeMessageExecutor
    {
        public string GetRequestName() { return "ExportPdfDocument"; }
        public bool CanExecute(OrganizationRequest request) { return request.RequestName == GetRequestName(); }
        public Type GetResponsibleRequestType() { return typeof(OrganizationRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            int code = Convert.ToInt32(request["EntityTypeCode"]);
            var entity = Organization.Of(ctx).AllMetadata().FirstOrDefault(m => m.ObjectTypeCode == code);
            if (entity == null)
                throw new FaultException<OrganizationServiceFault>(Relationships.Fault("No entity has the type code " + code), "No entity has the type code " + code);
            var records = Regex.Matches(Convert.ToString(request["SelectedRecords"]), "[0-9a-fA-F]{8}-[0-9a-fA-F-]{27}").Select(m => new EntityReference(entity.LogicalName, Guid.Parse(m.Value)));
            var response = new OrganizationResponse { ResponseName = GetRequestName() };
            response.Results["PdfFile"] = Documents.Pdf(Documents.Lines(ctx, (EntityReference)request["SelectedTemplate"], records));
            return response;
        }
    }

    /// <summary>InstantiateTemplate: an e-mail from an e-mail template, its {!entity:attribute;default} fields filled from the record.</summary>
    public class InstantiateTemplateExecutor : IFakeMessageExecutor
    {
        public bool CanExecute(OrganizationRequest request) { return request is InstantiateTemplateRequest; }
        public Type GetResponsibleRequestType() { return typeof(InstantiateTemplateRequest); }

        public OrganizationResponse Execute(OrganizationRequest request, IXrmFakedContext ctx)
        {
            var instantiate = (InstantiateTemplateRequest)request;
            var service = ctx.GetOrganizationService();
            var template = service.Retrieve("template", instantiate.TemplateId, new ColumnSet("subject", "body"));
            var record = service.Retrieve(instantiate.ObjectType, instantiate.ObjectId, new ColumnSet(true));
            var email = new Entity("email");
            foreach (var pair in new Dictionary<string, string> { ["subject"] = "subject", ["body"] = "description" })
                if (template.Contains(pair.Key))
                    email[pair.Value] = Regex.Replace(Convert.ToString(template[pair.Key]), @"\{!(\w+):(\w+);([^}]*)\}",
                        m => m.Groups[1].Value == record.LogicalName && Documents.Text(record, m.Groups[2].Value) != "" ? Documents.Text(record, m.Groups[2].Value) : m.Groups[3].Value);
            var response = new InstantiateTemplateResponse();
            response.Results["EntityCollection"] = new EntityCollection(new List<Entity> { email }) { EntityName = "email" };
            return response;
        }
    }
}
