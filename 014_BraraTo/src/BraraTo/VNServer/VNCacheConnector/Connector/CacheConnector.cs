namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    public class CacheConnector : OleDbCacheConnector
    {
        public CacheConnector(string cacheDatabasePath) : base(cacheDatabasePath)
        {

        }
    }
}
