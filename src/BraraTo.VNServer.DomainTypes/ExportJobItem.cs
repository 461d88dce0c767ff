/*
 * An export job item ties one lock and one credential to an export job. It also records a
 * transport credential, a transport type, a generation, an action, a lock priority flag, a state
 * and a cancel flag. Action is stored as a short, while the state and transport type enums use
 * int.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class ExportJobItem
    {
        public int Id { get; set; }
        public ExportJob ExportJob { get; set; }
        public int LockId { get; set; }
        public int CredentialId { get; set; }
        public int TransportCredentialId { get; set; }
        public ExportJobItemTransportType TransportType { get; set; }
        public short CredentialGeneration { get; set; }
        public ExportJobItemAction Action { get; set; }
        public bool LockPriority { get; set; }
        public ExportJobItemState State { get; set; }
        public bool Cancel { get; set; }
    }

    public enum ExportJobItemAction : short
    {
        Reset = 0,
        Set = 1,
        Deactivate = 2
    }

    public enum ExportJobItemState
    {
        Exported = 0,
        Accepted = 1,
        DoneByCredential = 2,
        /// <summary>
        /// State values skip 3 to 5, so CredentialDeactivated is 6.
        /// </summary>
        CredentialDeactivated = 6
    }

    public enum ExportJobItemTransportType
    {
        Automatic = 0,
        Direct = 1,
        Indirect = 2,
        Immediate = 3,
    }
}
