/*
 * Request body giving a BaseTemplate number, a Title, a Description and a __metadata type, which
 * reuses Metadata1.
 */
namespace Solralia.Attach2Dynamics.WorkFlows.BusinessEntity
{
    public class createDocumentLibrary
    {
        public int BaseTemplate { get; set; }
        public Metadata1 __metadata { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
    }
}
