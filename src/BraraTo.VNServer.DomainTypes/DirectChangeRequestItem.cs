/*
 * Two data holders for direct change requests. The base carries the export job, gateway, locking
 * system and credential identity. The item adds order ids, lock ids, an immediate flag, an action,
 * and an optional link to another item.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class DirectChangeRequestBase
    {
        public int  Id { get; set; }
        public int ExportJobId { get; set; }
        public int GatewayPhi { get; set; }
        public LockingSystem LockingSystem { get; set; }
        public int CredentialId { get; set; }
        public int CredentialPhi { get; set; }
        public int CredentialPhiExtension { get; set; }
        public int CredentialDataset { get; set; }
    }

    public class DirectChangeRequestItem : DirectChangeRequestBase
    {
        public int[] OrderIds { get; set; }
        public int[] LockIds { get; set; }
        public bool IsImmediate { get; set; }
        public ExportJobItemAction Action { get; set; }
        public int? LinkedChangeRequestItemId { get; set; }
    }
}
