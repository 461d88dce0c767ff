/*
 * Plain data holder that locates a slice of credential data, by offset and byte count, for one
 * credential, device class and gateway.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialDataListItem
    {
        public int GatewayPhi { get; set; }

        public int Dataset { get; set; }
        public int DeviceClass { get; set; }
        public int ListObjectId { get; set; }
        public int CredentialId { get; set; }
        public int MessageId { get; set; }
        public int Offset { get; set; }
        public int Bytes { get; set; }
    }
}
