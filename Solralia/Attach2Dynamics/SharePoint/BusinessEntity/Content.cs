/*
 * Data contract tree for a folder listing response. Content wraps a root under d, and that root
 * holds the folder's Name, ServerRelativeUrl and TimeLastModified plus Files and Folders, each
 * with a results list of entries. When a serializer reads JSON that lacks a member, the property
 * keeps its default, so d, Files, Folders and results can all be null and need checks before
 * enumeration.
 */
using Solralia.Attach2Dynamics.SharePoint.Helper;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Solralia.Attach2Dynamics.SharePoint.BusinessEntity
{
    [DataContract]
    public class Content
    {
        [DataMember]
        public ContentRoot d { get; set; }
    }

    [DataContract]
    public class ContentRoot
    {
        [DataMember]
        public Files Files { get; set; }

        [DataMember]
        public Folders Folders { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ServerRelativeUrl { get; set; }

        [DataMember]
        public string TimeLastModified { get; set; }
    }

    [DataContract]
    public class Folders
    {
        [DataMember]
        public List<FolderResult> results { get; set; }
    }

    [DataContract]
    public class FolderResult
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ServerRelativeUrl { get; set; }

        [DataMember]
        public string TimeLastModified { get; set; }
    }

    [DataContract]
    public class Files
    {
        [DataMember]
        public List<FileResult> results { get; set; }
    }

    [DataContract]
    public class FileResult
    {
        /// <summary>
        /// Length is a string, so a file size must be parsed before any arithmetic.
        /// </summary>
        [DataMember]
        public string Length { get; set; }

        [DataMember]
        public string LinkingUri { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ServerRelativeUrl { get; set; }

        [DataMember]
        public string TimeLastModified { get; set; }
    }
}
