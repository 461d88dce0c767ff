/*
 * Binds the generic cache connector to SQLite, opening an existing database file at the given
 * path.
 */
using System.Data.SQLite;


namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    public abstract class SQLiteCacheConnector : CacheConnectorBase<SQLiteConnection, SQLiteCommand, SQLiteDataAdapter, SQLiteCommandBuilder>
    {
        /// <summary>
        /// FailIfMissing makes opening fail for an absent file instead of creating an empty
        /// database.
        /// </summary>
        private const string ConnectionFormatString = "Data Source={0};FailIfMissing=True;";

        protected SQLiteCacheConnector(string cacheDatabasePath)
            : base(ConnectionFormatString, cacheDatabasePath)
        {

        }

        protected override void ReleaseConnectionPool()
        {
            // Clears the pools of every SQLite connection in the process, not just this
            // database's.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
        }
    }
}
