namespace Solralia.Attach2Dynamics.WorkFlows.BusinessEntity.DropBox
{
    /// <summary>
    /// The Dropbox-API-Arg of Dropbox's /2/files/upload. The mode's "tag" is sent as ".tag": MoveAttachmentsToDropBox
    /// puts the dot in after serialising.
    /// </summary>
    public class UploadFileParameter
    {
        public string path { get; set; }
        public UploadFileMode mode { get; set; }
        public bool autorename { get; set; }
    }

    public class UploadFileMode
    {
        public string tag { get; set; }
    }

    /// <summary>The part of Dropbox's answer to /2/files/upload that MoveAttachments reads.</summary>
    public class UploadFileResponse
    {
        public string path_display { get; set; }
    }
}
