/*
 * Supplies the ODBC flavour of the cache connector by binding the generic base to the ODBC
 * connection, command, adapter and command-builder types. It hands the base an Access-driver
 * connection format together with the cache database path.
 */
using System.Data.Odbc;


namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    public abstract class OdbcCacheConnector : CacheConnectorBase<OdbcConnection, OdbcCommand, OdbcDataAdapter, OdbcCommandBuilder>
    {
        private const string ConnectionFormatString = "Driver={{Microsoft Access Driver (*.mdb)}};DBQ={0};";

        protected OdbcCacheConnector(string cacheDatabasePath)
            : base(ConnectionFormatString, cacheDatabasePath)
        {

        }

        /// <summary>
        /// Overrides the base's pool-release hook with the ODBC provider's own static release call.
        /// </summary>
        protected override void ReleaseConnectionPool()
        {
            System.Data.Odbc.OdbcConnection.ReleaseObjectPool();
        }
    }
}
