/*
 * Decodes a gateway acknowledgement of a credential data transfer. Raw byte 1 is the data portion
 * and raw byte 2 is the message id.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialDataTransferAcknowledgeMessage : GatewayUpstreamMessage
    {
        public int CredentialDataPortion
        {
            get { return Byte1; }
        }

        public int CredentialDataMessageId
        {
            get { return Byte2; }
        }
    }
}
