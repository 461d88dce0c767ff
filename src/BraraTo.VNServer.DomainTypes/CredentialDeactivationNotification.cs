/*
 * Plain record naming a credential to deactivate in a locking system, with an IsG1 flag.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialDeactivationNotification
    {
        public LockingSystem LockingSystem { get; set; }
        public int CredentialId { get; set; }
        public bool IsG1 { get; set; }
    }
}
