namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    /// <summary>
    /// The highest credential id whose messages a gateway holds in its credential data list, per export job.
    /// </summary>
    public class CredentialMessageInfo
    {
        public int GatewayPhi { get; set; }
        public int ExportJobId { get; set; }
        public int CredentialId { get; set; }
    }
}
