/*
 * Holds the fixed table name used as each relationship's referencing side.
 */
namespace Solralia.Drasavan.RelationshipCreateWorkflow.Helpers
{
    public class RelatedEntity
    {
        public static string checkin = "lorleza_checkinentity";
    }
}
