/*
 * Reads a 16-bit deactivated credential id, low byte first, from raw bytes 1 and 2.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialDeactivationMessage : GatewayUpstreamMessage
    {
        public int DeactivatedCredentialId
        {
            get { return Byte2 * 256 + Byte1; }
        }
    }
}
