/*
 * Direct change request that lists lock ids to set and lock ids to reset for one credential.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class DirectChangeRequest : DirectChangeRequestBase
    {
        public int[] LockIdsToSet { get; set; }
        public int[] LockIdsToReset { get; set; }
    }
}
