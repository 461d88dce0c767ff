/*
 * Supplies the OLE DB flavour of the cache connector by binding the generic base to the OLE DB
 * connection, command, adapter and command-builder types. It passes the base an ACE provider
 * connection format and the database path.
 */
using System.Data.OleDb;


namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    public abstract class OleDbCacheConnector : CacheConnectorBase<OleDbConnection, OleDbCommand, OleDbDataAdapter, OleDbCommandBuilder>
    {
        private const string ConnectionFormatString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};";

        protected OleDbCacheConnector(string cacheDatabasePath)
            : base(ConnectionFormatString, cacheDatabasePath)
        {

        }

        /// <summary>
        /// Fills the base's pool-release hook with the OLE DB provider's static pool release.
        /// </summary>
        protected override void ReleaseConnectionPool()
        {
            System.Data.OleDb.OleDbConnection.ReleaseObjectPool();
        }
    }
}
