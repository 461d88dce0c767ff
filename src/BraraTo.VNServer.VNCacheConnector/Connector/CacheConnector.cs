/*
 * Concrete cache connector: it inherits the SQLite connector and forwards the database path to it
 * unchanged.
 */
namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    public class CacheConnector : SQLiteCacheConnector
    {
        public CacheConnector(string cacheDatabasePath) : base(cacheDatabasePath)
        {

        }
    }
}
