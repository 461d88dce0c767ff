/*
 * Records where one credential's entry sits in a list object: its offset and byte length.
 */
namespace BraraTo.VNServer.SVStackConnector.Connector
{
    public struct CredentialDataListItemMemoryAllocation
    {
        public int ListObjectId;
        public int CredentialId;
        public int Offset;
        public int Bytes;
    }
}
