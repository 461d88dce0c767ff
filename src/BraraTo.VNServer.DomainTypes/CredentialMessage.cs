/*
 * Plain record of message contents for a credential, optionally tied to a change request or a time
 * configuration.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialMessage
    {
        public int Id { get; set; }
        public int CredentialId { get; set; }
        public int? ChangeRequestId { get; set; }
        public int? TimeConfigurationId { get; set; }
        public string Contents { get; set; }
    }
}
