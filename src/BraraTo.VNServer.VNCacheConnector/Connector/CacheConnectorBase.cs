/*
 * Implements the cache database's work as SQL over ADO.NET: storing devices and export jobs,
 * turning export job items into direct change request items and credential messages, attaching
 * those messages to per-gateway credential data lists for sending, and reading gateway upstream
 * messages back for acknowledgement and logging. A derived class picks the provider types through
 * the generic parameters and supplies the connection format string and ReleaseConnectionPool. Work
 * with several statements or parameter sets goes through ExecuteNonQueries or
 * ExecuteInTransaction, which run them on one connection inside one transaction. The state columns
 * IsPrepared, HasCredentialMessages and CredentialDataListItemId decide which rows each step picks
 * up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.Utilities.Databases;

namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    /// <summary>
    /// The cache database's work, on the engine the derived class connects to (tables: VNSrv.sql).
    /// </summary>
    public abstract class CacheConnectorBase<TConnection, TCommand, TDataAdapter, TCommandBuilder> : DatabaseConnectorBase<TConnection, TCommand, TDataAdapter, TCommandBuilder>, ICacheConnector
        where TConnection : DbConnection, new()
        where TCommand : DbCommand, new()
        where TDataAdapter : DbDataAdapter, new()
        where TCommandBuilder : DbCommandBuilder, new()
    {
        #region Fields

        // Upstream message types, as GatewayUpstreamMessage reads priority and op code from the first raw data byte.
        private const int CredentialDataTransferAcknowledgePriority = 2;
        /// <summary>
        /// Acknowledge and basic state messages share priority 2 and differ only by op code.
        /// </summary>
        private const int CredentialDataTransferAcknowledgeOpCode = 1;
        private const int CredentialDeactivationPriority = 1;
        private const int CredentialDeactivationOpCode = 1;
        private const int LockBasicStatePriority = 2;
        private const int LockBasicStateOpCode = 2;
        // LockBasicStateMessage.BatteryWarning (bit 0x10 of the first byte) lies inside the op code field.
        private const int LockBasicStateBatteryWarningOpCodeBit = 0x10 >> 2;

        // Message ids go to the gateway in one byte.
        private const int MaximumMessageId = 255;

        /// <summary>
        /// Shared by the INSERT in SaveLockingSystemDevice and the SELECT in GetDevices; the row
        /// mapper reads columns by these names, and the INSERT's VALUES follow this order.
        /// </summary>
        private const string DeviceColumns = "LockingSystemId, LockingSystemExtension, Id, Type, State, Phi, PhiExtension, Dataset, IsGateway, ProfileRelease";
        /// <summary>
        /// Carries the alias d, so every condition passed to GetDirectChangeRequestItems must use
        /// that alias.
        /// </summary>
        private const string DirectChangeRequestItemColumns = "d.Id, d.ExportJobId, d.GatewayPhi, d.LockingSystemId, d.LockingSystemExtension, d.CredentialId, d.CredentialPhi, d.CredentialPhiExtension, d.CredentialDataset, d.Action, d.IsImmediate, d.LinkedChangeRequestItemId";
        private const string TimeConfigurationColumns = "Id, LockingSystemId, LockingSystemExtension, CredentialId, G1CredentialId, TimezoneGroupG1, TimezoneGroupG2, ValidFrom, ValidTo, ExpirationDeltaHours";
        private const string CredentialMessageColumns = "Id, CredentialId, ChangeRequestId, TimeConfigurationId, Contents";
        /// <summary>
        /// Priority, OpCode and MessageIndex are not read back; priority and op code serve only in
        /// WHERE clauses.
        /// </summary>
        private const string UpstreamMessageColumns = "GatewayPhi, CredentialId, LockId, RawData, ReceivedAt";

        /// <summary>
        /// Serializes the read-then-write in GetNextMessageId on this instance, so two callers
        /// cannot both get the same next id.
        /// </summary>
        private readonly object _messageIdLock = new object();

        #endregion

        #region Construction

        /// <summary>
        /// The cache database path fills {0} of the provider's format string; for example "Data
        /// Source={0}" with "cache.db" gives "Data Source=cache.db".
        /// </summary>
        protected CacheConnectorBase(string connectionFormatString, string cacheDatabasePath)
            : base(string.Format(connectionFormatString, cacheDatabasePath), null)
        {
        }

        /// <summary>
        /// Implemented for each provider; CompactDatabase calls it just before and just after
        /// VACUUM.
        /// </summary>
        protected abstract void ReleaseConnectionPool();

        #endregion

        #region Database

        public string GetDatabaseVersion()
        {
            // Admin holds name/value pairs, and the version is the PVal of the DBVersion row.
            return ExecuteScalar<string>("SELECT PVal FROM Admin WHERE PName = @name", WithParameters("@name", "DBVersion"));
        }

        /// <summary>
        /// Compacts the database file; any version but 0 compacts.
        /// </summary>
        public void CompactDatabase(int version)
        {
            if (version == 0)
            {
                return;
            }
            ReleaseConnectionPool();
            ExecuteNonQuery("VACUUM", null);
            ReleaseConnectionPool();
        }

        #endregion

        #region Devices

        /// <summary>
        /// Empties the devices and what the gateways hold; credential messages stay, to be sent again.
        /// </summary>
        public void Reset()
        {
            // Setting CredentialDataListItemId to NULL returns every credential message to
            // GetCredentialMessagesNotAttachedToCredentialDataList, so each is attached to a new
            // list item. The statements run in one transaction.
            ExecuteNonQueries(null,
                "DELETE FROM Devices",
                "DELETE FROM CredentialDataListItems",
                "UPDATE CredentialMessages SET CredentialDataListItemId = NULL",
                "DELETE FROM PendingGatewayUpdateData");
        }

        /// <summary>
        /// Drops everything built from the cached export data, so that the export runs again.
        /// </summary>
        public void ResetForStandaloneDebugMode()
        {
            // Clearing IsPrepared and ChangeRequestItemId makes PrepareDirectChangeRequests take
            // every export job item again. Clearing HasCredentialMessages returns every time
            // configuration set to GetCredentialTimeConfigurationSetsNotHavingCredentialMessages.
            // Devices, export jobs and their items are kept.
            ExecuteNonQueries(null,
                "DELETE FROM CredentialMessages",
                "DELETE FROM CredentialDataListItems",
                "DELETE FROM PendingGatewayUpdateData",
                "DELETE FROM DirectChangeRequestItems",
                "UPDATE ExportJobItems SET IsPrepared = 0, ChangeRequestItemId = NULL",
                "UPDATE CredentialTimeConfigurations SET HasCredentialMessages = 0, IsAcknowledged = 0");
        }

        public void SaveLockingSystemDevice(LockingSystemDevice device, bool isWriteToAx)
        {
            // Booleans are stored as 0/1 and enums as their int values; GetDevices tests with <> 0
            // and casts back. No check for an existing row is made here.
            ExecuteNonQuery("INSERT INTO Devices (" + DeviceColumns + ", IsWriteToAx) VALUES (@lockingSystemId, @lockingSystemExtension, @id, @type, @state, @phi, @phiExtension, @dataset, @isGateway, @profileRelease, @isWriteToAx)",
                WithParameters("@lockingSystemId", device.LockingSystem.Id, "@lockingSystemExtension", device.LockingSystem.Extension, "@id", device.Id,
                    "@type", (int)device.Type, "@state", (int)device.State, "@phi", device.Phi, "@phiExtension", device.PhiExtension, "@dataset", device.Dataset,
                    "@isGateway", device.IsGateway ? 1 : 0, "@profileRelease", device.ProfileRelease, "@isWriteToAx", isWriteToAx ? 1 : 0));
        }

        public void DeleteLockingSystemDevice(int phi, int phiExtension, int dataset)
        {
            // Matches on Phi, PhiExtension and Dataset alone, whatever the device's locking system
            // or type.
            ExecuteNonQuery("DELETE FROM Devices WHERE Phi = @phi AND PhiExtension = @phiExtension AND Dataset = @dataset",
                WithParameters("@phi", phi, "@phiExtension", phiExtension, "@dataset", dataset));
        }

        public void DeleteLockingSystemDevice(LockingSystem lockingSystem, int id, params DeviceType[] types)
        {
            // WithParameters takes a flat list of name, value, name, value.
            var parameters = new List<object> { "@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension, "@id", id };
            // One parameter per type keeps the IN list parameterized; for example types Lock and
            // CardLock give "Type IN (@type0, @type1)" with @type0 and @type1 bound to their int
            // values.
            for (var i = 0; i < types.Length; i++)
            {
                parameters.Add("@type" + i);
                parameters.Add((int)types[i]);
            }
            ExecuteNonQuery("DELETE FROM Devices WHERE LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension AND Id = @id AND Type IN (" +
                string.Join(", ", types.Select((type, i) => "@type" + i).ToArray()) + ")",
                WithParameters(parameters.ToArray()));
        }

        public IEnumerable<LockingSystemDevice> GetAllGateways()
        {
            // ORDER BY rides in the condition text, since GetDevices puts the condition last in
            // its SELECT.
            return GetDevices("IsGateway <> 0 ORDER BY Phi", null);
        }

        public IEnumerable<LockingSystemDevice> GetAllGateways(LockingSystem lockingSystem)
        {
            return GetDevices("IsGateway <> 0 AND LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension ORDER BY Phi",
                WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension));
        }

        /// <summary>
        /// Returns null for an unknown device.
        /// </summary>
        public LockingSystemDevice GetDevice(int phi, int phiExtension)
        {
            return GetDevices("Phi = @phi AND PhiExtension = @phiExtension", WithParameters("@phi", phi, "@phiExtension", phiExtension)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the credential (transponder or card) with the given id, null for an unknown one.
        /// </summary>
        public LockingSystemDevice GetCredentialDevice(LockingSystem lockingSystem, int credentialId)
        {
            // The Type filter limits the match to transponders and cards, so a device of another
            // type with this id is not returned.
            return GetDevices("LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension AND Id = @id AND Type IN (@transponder, @card)",
                WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension, "@id", credentialId,
                    "@transponder", (int)DeviceType.Transponder, "@card", (int)DeviceType.Card)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the locks of a locking system, of every one for null; gateways only with includeGateways.
        /// </summary>
        public IEnumerable<LockingSystemDevice> GetAllLocks(LockingSystem lockingSystem, bool includeGateways)
        {
            // A null locking system sets @allLockingSystems to 1, which makes the first clause
            // true whatever the 0 id and extension passed. The second clause takes non-gateway
            // locks and card locks, plus gateways of any type when includeGateways is set.
            // Example: null and false give every lock and card lock, from every locking system,
            // that is not a gateway.
            return GetDevices("(@allLockingSystems <> 0 OR (LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension))" +
                " AND ((IsGateway = 0 AND Type IN (@lock, @cardLock)) OR (@includeGateways <> 0 AND IsGateway <> 0))" +
                " ORDER BY LockingSystemId, LockingSystemExtension, Id",
                WithParameters("@allLockingSystems", lockingSystem == null ? 1 : 0,
                    "@lockingSystemId", lockingSystem == null ? 0 : lockingSystem.Id, "@lockingSystemExtension", lockingSystem == null ? 0 : lockingSystem.Extension,
                    "@lock", (int)DeviceType.Lock, "@cardLock", (int)DeviceType.CardLock, "@includeGateways", includeGateways ? 1 : 0));
        }

        #endregion

        #region Export preparation

        /// <summary>
        /// Deletes an export job with its items.
        /// </summary>
        public void DeleteExportJob(int exportJobId)
        {
            // Items are deleted before their job in one transaction, so no item is left pointing
            // to a removed job.
            ExecuteNonQueries(WithParameters("@exportJobId", exportJobId),
                "DELETE FROM ExportJobItems WHERE ExportJobId = @exportJobId",
                "DELETE FROM ExportJobs WHERE Id = @exportJobId");
        }

        public void AddExportJobs(ExportJob[] exportJobs)
        {
            // Each job gives one parameter set for the same INSERT, and all of them run in one
            // transaction. An empty array commits an empty transaction.
            ExecuteInTransaction(exportJobs.Select(job => WithParameters("@id", job.Id, "@lockingSystemId", job.LockingSystem.Id, "@lockingSystemExtension", job.LockingSystem.Extension,
                    "@gatewayPhi", job.GatewayPhi, "@issueDateTime", job.IssueDateTime, "@dueDate", job.DueDate, "@expiryDate", job.ExpiryDate,
                    "@expiryWarningDate", job.ExpiryWarningDate, "@profileRelease", job.ProfileRelease, "@checkOnly", job.CheckOnly ? 1 : 0, "@state", (int)job.State)),
                "INSERT INTO ExportJobs (Id, LockingSystemId, LockingSystemExtension, GatewayPhi, IssueDateTime, DueDate, ExpiryDate, ExpiryWarningDate, ProfileRelease, CheckOnly, State)" +
                " VALUES (@id, @lockingSystemId, @lockingSystemExtension, @gatewayPhi, @issueDateTime, @dueDate, @expiryDate, @expiryWarningDate, @profileRelease, @checkOnly, @state)");
        }

        public void AddExportJobItems(ExportJobItem[] exportJobItems)
        {
            // Each item names its job through item.ExportJob.Id, so ExportJob must be set on every
            // item.
            ExecuteInTransaction(exportJobItems.Select(item => WithParameters("@id", item.Id, "@exportJobId", item.ExportJob.Id, "@lockId", item.LockId, "@credentialId", item.CredentialId,
                    "@transportCredentialId", item.TransportCredentialId, "@transportType", (int)item.TransportType, "@credentialGeneration", (int)item.CredentialGeneration,
                    "@action", (int)item.Action, "@lockPriority", item.LockPriority ? 1 : 0, "@state", (int)item.State, "@cancel", item.Cancel ? 1 : 0)),
                "INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId, TransportCredentialId, TransportType, CredentialGeneration, Action, LockPriority, State, Cancel)" +
                " VALUES (@id, @exportJobId, @lockId, @credentialId, @transportCredentialId, @transportType, @credentialGeneration, @action, @lockPriority, @state, @cancel)");
        }

        /// <summary>
        /// Stores a time configuration set not yet cached; a cached one keeps its state.
        /// </summary>
        public void SaveCredentialTimeConfigurationSet(CredentialTimeConfiguration timeConfiguration)
        {
            // INSERT ... SELECT ... WHERE NOT EXISTS inserts nothing when the Id is already
            // cached, so an existing row keeps its HasCredentialMessages and IsAcknowledged.
            ExecuteNonQuery("INSERT INTO CredentialTimeConfigurations (" + TimeConfigurationColumns + ")" +
                " SELECT @id, @lockingSystemId, @lockingSystemExtension, @credentialId, @g1CredentialId, @timezoneGroupG1, @timezoneGroupG2, @validFrom, @validTo, @expirationDeltaHours" +
                " WHERE NOT EXISTS (SELECT 1 FROM CredentialTimeConfigurations WHERE Id = @id)",
                WithParameters("@id", timeConfiguration.Id, "@lockingSystemId", timeConfiguration.LockingSystem.Id, "@lockingSystemExtension", timeConfiguration.LockingSystem.Extension,
                    "@credentialId", timeConfiguration.CredentialId, "@g1CredentialId", timeConfiguration.G1CredentialId, "@timezoneGroupG1", timeConfiguration.TimezoneGroupG1,
                    "@timezoneGroupG2", timeConfiguration.TimezoneGroupG2, "@validFrom", timeConfiguration.ValidFrom, "@validTo", timeConfiguration.ValidTo,
                    "@expirationDeltaHours", timeConfiguration.ExpirationDeltaHours));
        }

        /// <summary>
        /// Puts the set and reset items not yet prepared into direct change request items, one per gateway, credential and action;
        /// an item still without credential messages takes further export job items.
        /// </summary>
        public void PrepareDirectChangeRequests()
        {
            // sameGroup ties an open direct change request item d (no credential messages yet) to
            // export job item i and its job j by gateway, locking system, credential and action.
            // The UPDATE uses it to store that d's Id in ChangeRequestItemId of each unprepared
            // set or reset item, whether d was just inserted or already open, so later export job
            // items join the open item.
            const string sameGroup = "d.HasCredentialMessages = 0 AND d.GatewayPhi = j.GatewayPhi AND d.LockingSystemId = j.LockingSystemId" +
                " AND d.LockingSystemExtension = j.LockingSystemExtension AND d.CredentialId = i.CredentialId AND d.Action = i.Action";

            // The INSERT groups unprepared set and reset items by gateway, locking system,
            // credential and action, and skips groups that already have an open item. Per group it
            // takes the highest export job id, the credential's phi, extension and dataset from a
            // matching transponder or card (0 without one), and IsImmediate 1 if any item is
            // immediate. Example: two set items for credential 12 on gateway 5, from jobs 3 and 4,
            // one immediate, give one row with ExportJobId 4 and IsImmediate 1. The UPDATE must
            // follow the INSERT, since it finds the new rows.
            ExecuteNonQueries(WithParameters("@reset", (int)ExportJobItemAction.Reset, "@set", (int)ExportJobItemAction.Set, "@immediate", (int)ExportJobItemTransportType.Immediate,
                    "@transponder", (int)DeviceType.Transponder, "@card", (int)DeviceType.Card),
                "INSERT INTO DirectChangeRequestItems (ExportJobId, GatewayPhi, LockingSystemId, LockingSystemExtension, CredentialId, CredentialPhi, CredentialPhiExtension, CredentialDataset, Action, IsImmediate)" +
                " SELECT MAX(i.ExportJobId), j.GatewayPhi, j.LockingSystemId, j.LockingSystemExtension, i.CredentialId," +
                " COALESCE(MAX(c.Phi), 0), COALESCE(MAX(c.PhiExtension), 0), COALESCE(MAX(c.Dataset), 0), i.Action, MAX(CASE WHEN i.TransportType = @immediate THEN 1 ELSE 0 END)" +
                " FROM ExportJobItems i INNER JOIN ExportJobs j ON j.Id = i.ExportJobId" +
                " LEFT JOIN Devices c ON c.LockingSystemId = j.LockingSystemId AND c.LockingSystemExtension = j.LockingSystemExtension AND c.Id = i.CredentialId AND c.Type IN (@transponder, @card)" +
                " WHERE i.IsPrepared = 0 AND i.Action IN (@reset, @set) AND NOT EXISTS (SELECT 1 FROM DirectChangeRequestItems d WHERE " + sameGroup + ")" +
                " GROUP BY j.GatewayPhi, j.LockingSystemId, j.LockingSystemExtension, i.CredentialId, i.Action" +
                " ORDER BY j.GatewayPhi, j.LockingSystemId, j.LockingSystemExtension, i.CredentialId, i.Action",
                "UPDATE ExportJobItems SET ChangeRequestItemId = (SELECT d.Id FROM DirectChangeRequestItems d, ExportJobs j, ExportJobItems i" +
                " WHERE i.Id = ExportJobItems.Id AND j.Id = i.ExportJobId AND " + sameGroup + ")" +
                " WHERE IsPrepared = 0 AND Action IN (@reset, @set)");
        }

        public void MarkExportJobItemsAsPrepared()
        {
            // Items marked here no longer match PrepareDirectChangeRequests, which takes only
            // IsPrepared = 0, so this belongs after that step.
            ExecuteNonQuery("UPDATE ExportJobItems SET IsPrepared = 1 WHERE IsPrepared = 0", null);
        }

        /// <summary>
        /// Links the set item of a gateway and credential to its reset item; the set item comes last in
        /// GetDirectChangeRequestItemsNotHavingCredentialMessages, so it stands for both.
        /// </summary>
        public void LinkRelatedDirectChangeRequestItems()
        {
            // Correlated subquery for the open reset item with the same gateway, locking system
            // and credential as the set row being updated.
            const string resetItem = "SELECT r.Id FROM DirectChangeRequestItems r WHERE r.HasCredentialMessages = 0 AND r.Action = @reset" +
                " AND r.GatewayPhi = DirectChangeRequestItems.GatewayPhi AND r.LockingSystemId = DirectChangeRequestItems.LockingSystemId" +
                " AND r.LockingSystemExtension = DirectChangeRequestItems.LockingSystemExtension AND r.CredentialId = DirectChangeRequestItems.CredentialId";

            // PrepareDirectChangeRequests inserts only where no open item exists for the group, so
            // the subquery finds at most one reset item. EXISTS limits the update to set items
            // that have one; the others stay NULL.
            ExecuteNonQuery("UPDATE DirectChangeRequestItems SET LinkedChangeRequestItemId = (" + resetItem + ")" +
                " WHERE HasCredentialMessages = 0 AND Action = @set AND LinkedChangeRequestItemId IS NULL AND EXISTS (" + resetItem + ")",
                WithParameters("@reset", (int)ExportJobItemAction.Reset, "@set", (int)ExportJobItemAction.Set));
        }

        public int GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages()
        {
            // COUNT(*) is read as object and converted, so whatever integral type the provider
            // returns is accepted.
            return Convert.ToInt32(ExecuteScalar<object>("SELECT COUNT(*) FROM DirectChangeRequestItems WHERE HasCredentialMessages = 0", null));
        }

        /// <summary>
        /// Ordered so that the items of one gateway and credential are adjacent, the reset item before the set item.
        /// </summary>
        public IEnumerable<DirectChangeRequestItem> GetDirectChangeRequestItemsNotHavingCredentialMessages()
        {
            return GetDirectChangeRequestItems("d.HasCredentialMessages = 0", null);
        }

        /// <summary>
        /// Returns the latest set per credential.
        /// </summary>
        public IEnumerable<CredentialTimeConfiguration> GetCredentialTimeConfigurationSetsNotHavingCredentialMessages()
        {
            // MAX(Id) per locking system and credential returns only the newest open set; older
            // open sets of the same credential are left out here but are still marked by
            // MarkAllCredentialTimeConfigurationSetsAsHavingCredentialMessages. Example: open sets
            // 7 and 9 for one credential return only 9, and both get marked.
            return GetTimeConfigurations("Id IN (SELECT MAX(Id) FROM CredentialTimeConfigurations WHERE HasCredentialMessages = 0" +
                " GROUP BY LockingSystemId, LockingSystemExtension, CredentialId) ORDER BY Id", null);
        }

        public void AddCredentialMessage(int gatewayPhi, int? changeRequestId, int? timeConfigurationId, int credentialId, string message, int sequenceNumber)
        {
            // Either source id may be null. CredentialDataListItemId stays unset, so the message
            // waits for AttachCredentialMessageToCredentialDataList.
            ExecuteNonQuery("INSERT INTO CredentialMessages (GatewayPhi, ChangeRequestId, TimeConfigurationId, CredentialId, Contents, SequenceNumber)" +
                " VALUES (@gatewayPhi, @changeRequestId, @timeConfigurationId, @credentialId, @contents, @sequenceNumber)",
                WithParameters("@gatewayPhi", gatewayPhi, "@changeRequestId", changeRequestId, "@timeConfigurationId", timeConfigurationId,
                    "@credentialId", credentialId, "@contents", message, "@sequenceNumber", sequenceNumber));
        }

        public void MarkAllDirectChangeRequestItemsAsHavingCredentialMessages()
        {
            // Once marked, items leave GetDirectChangeRequestItemsNotHavingCredentialMessages and
            // no longer match sameGroup, so later export job items form new items.
            ExecuteNonQuery("UPDATE DirectChangeRequestItems SET HasCredentialMessages = 1 WHERE HasCredentialMessages = 0", null);
        }

        public void MarkAllCredentialTimeConfigurationSetsAsHavingCredentialMessages()
        {
            // Marked sets leave GetCredentialTimeConfigurationSetsNotHavingCredentialMessages;
            // SaveCredentialTimeConfigurationSet does not reset the flag for an Id already cached.
            ExecuteNonQuery("UPDATE CredentialTimeConfigurations SET HasCredentialMessages = 1 WHERE HasCredentialMessages = 0", null);
        }

        #endregion

        #region Sending

        /// <summary>
        /// Returns a gateway's messages not yet in its credential data list, oldest first.
        /// </summary>
        public IEnumerable<CredentialMessage> GetCredentialMessagesNotAttachedToCredentialDataList(int gatewayPhi)
        {
            return GetCredentialMessages("GatewayPhi = @gatewayPhi AND CredentialDataListItemId IS NULL", WithParameters("@gatewayPhi", gatewayPhi));
        }

        public IEnumerable<CredentialDataListItem> GetCredentialDataListItems(int gatewayPhi)
        {
            // Rows come back in Id order; the Id itself is not mapped into the result.
            return ExecuteAndGetTable("SELECT GatewayPhi, Dataset, DeviceClass, ListObjectId, CredentialId, MessageId, Offset, Bytes FROM CredentialDataListItems WHERE GatewayPhi = @gatewayPhi ORDER BY Id",
                    WithParameters("@gatewayPhi", gatewayPhi))
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialDataListItem
                    {
                        GatewayPhi = ToInt(row, "GatewayPhi"),
                        Dataset = ToInt(row, "Dataset"),
                        DeviceClass = ToInt(row, "DeviceClass"),
                        ListObjectId = ToInt(row, "ListObjectId"),
                        CredentialId = ToInt(row, "CredentialId"),
                        MessageId = ToInt(row, "MessageId"),
                        Offset = ToInt(row, "Offset"),
                        Bytes = ToInt(row, "Bytes")
                    })
                .ToList();
        }

        /// <summary>
        /// Returns the message id following the credential's last one (1 to 255, then 1 again); increment keeps it as the last one.
        /// </summary>
        public int GetNextMessageId(int credentialId, bool increment)
        {
            lock (_messageIdLock)
            {
                // The last id is kept per credential, across all gateways.
                var lastMessageId = ExecuteScalar<object>("SELECT LastMessageId FROM CredentialMessageIds WHERE CredentialId = @credentialId", WithParameters("@credentialId", credentialId));
                // Examples: no row gives 1, 254 gives 255, and 255 gives 255 % 255 + 1 = 1, so 0
                // is never handed out.
                var messageId = lastMessageId == null ? 1 : Convert.ToInt32(lastMessageId) % MaximumMessageId + 1;
                if (increment)
                {
                    // Delete then insert in one transaction acts as an upsert. Without increment
                    // nothing is stored, and the next call returns the same id.
                    ExecuteNonQueries(WithParameters("@credentialId", credentialId, "@messageId", messageId),
                        "DELETE FROM CredentialMessageIds WHERE CredentialId = @credentialId",
                        "INSERT INTO CredentialMessageIds (CredentialId, LastMessageId) VALUES (@credentialId, @messageId)");
                }
                return messageId;
            }
        }

        /// <summary>
        /// Returns the new item's id.
        /// </summary>
        public int AddCredentialDataListItem(CredentialDataListItem item)
        {
            // One parameter set serves both commands; the SELECT uses a subset of its names.
            var parameters = WithParameters("@gatewayPhi", item.GatewayPhi, "@dataset", item.Dataset, "@deviceClass", item.DeviceClass, "@listObjectId", item.ListObjectId,
                "@credentialId", item.CredentialId, "@messageId", item.MessageId, "@offset", item.Offset, "@bytes", item.Bytes);
            // Both commands share this connection.
            using (var connection = CreateConnection())
            {
                ExecuteNonQuery("INSERT INTO CredentialDataListItems (GatewayPhi, Dataset, DeviceClass, ListObjectId, CredentialId, MessageId, Offset, Bytes)" +
                    " VALUES (@gatewayPhi, @dataset, @deviceClass, @listObjectId, @credentialId, @messageId, @offset, @bytes)", parameters, connection);
                // One gateway is served by one task at a time: its newest item with these values is the one just added.
                return Convert.ToInt32(ExecuteScalar<object>("SELECT MAX(Id) FROM CredentialDataListItems WHERE GatewayPhi = @gatewayPhi" +
                    " AND ListObjectId = @listObjectId AND CredentialId = @credentialId AND MessageId = @messageId", parameters, connection));
            }
        }

        public void AttachCredentialMessageToCredentialDataList(int credentialMessageId, int credentialDataListItemId)
        {
            // Attaching removes the message from
            // GetCredentialMessagesNotAttachedToCredentialDataList and makes it readable through
            // GetCredentialMessages(credentialDataListItemId).
            ExecuteNonQuery("UPDATE CredentialMessages SET CredentialDataListItemId = @credentialDataListItemId WHERE Id = @id",
                WithParameters("@credentialDataListItemId", credentialDataListItemId, "@id", credentialMessageId));
        }

        /// <summary>
        /// Returns null when there is none.
        /// </summary>
        public string GetPendingGatewayUpdateData(int gatewayPhi)
        {
            return ExecuteScalar<string>("SELECT UpdateData FROM PendingGatewayUpdateData WHERE GatewayPhi = @gatewayPhi", WithParameters("@gatewayPhi", gatewayPhi));
        }

        /// <summary>
        /// Keeps the data for the next transmission and logs it into x_VN_Buffer_Log.
        /// </summary>
        public void AddPendingGatewayUpdateData(int gatewayPhi, string updateData)
        {
            // Both inserts run in one transaction, so the buffer log gets a row only when the
            // pending data is stored.
            ExecuteNonQueries(WithParameters("@gatewayPhi", gatewayPhi, "@updateData", updateData),
                "INSERT INTO PendingGatewayUpdateData (GatewayPhi, UpdateData) VALUES (@gatewayPhi, @updateData)",
                "INSERT INTO x_VN_Buffer_Log (GatewayPhi, UpdateData, LoggedAt) VALUES (@gatewayPhi, @updateData, CURRENT_TIMESTAMP)");
        }

        public void DeletePendingGatewayUpdateData(int gatewayPhi)
        {
            ExecuteNonQuery("DELETE FROM PendingGatewayUpdateData WHERE GatewayPhi = @gatewayPhi", WithParameters("@gatewayPhi", gatewayPhi));
        }

        /// <summary>
        /// Per gateway and export job, the highest credential id whose messages are attached to the credential data list.
        /// </summary>
        public IEnumerable<CredentialMessageInfo> GetInfoForLatestCredentialMessagesAttachedToCredentialDataList()
        {
            // The inner join on ChangeRequestId drops messages made from time configuration sets,
            // which have none. Example: gateway 5 with attached messages for credentials 3 and 8
            // of job 2 gives one row, (5, 2, 8).
            return ExecuteAndGetTable("SELECT m.GatewayPhi, d.ExportJobId, MAX(m.CredentialId) AS CredentialId" +
                    " FROM CredentialMessages m INNER JOIN DirectChangeRequestItems d ON d.Id = m.ChangeRequestId" +
                    " WHERE m.CredentialDataListItemId IS NOT NULL GROUP BY m.GatewayPhi, d.ExportJobId ORDER BY m.GatewayPhi, d.ExportJobId", null)
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialMessageInfo
                    {
                        GatewayPhi = ToInt(row, "GatewayPhi"),
                        ExportJobId = ToInt(row, "ExportJobId"),
                        CredentialId = ToInt(row, "CredentialId")
                    })
                .ToList();
        }

        /// <summary>
        /// Returns the credentials deactivated by export job items of the gateway's export jobs (0: every gateway), ordered by credential id.
        /// </summary>
        public IEnumerable<CredentialDeactivationNotification> GetCredentialDeactivationNotifications(int gatewayPhi)
        {
            // @gatewayPhi = 0 turns the gateway filter off. DISTINCT takes the generation into
            // account, so a credential deactivated with two generations appears twice.
            return ExecuteAndGetTable("SELECT DISTINCT j.LockingSystemId, j.LockingSystemExtension, i.CredentialId, i.CredentialGeneration" +
                    " FROM ExportJobItems i INNER JOIN ExportJobs j ON j.Id = i.ExportJobId" +
                    " WHERE i.Action = @deactivate AND (@gatewayPhi = 0 OR j.GatewayPhi = @gatewayPhi)" +
                    " ORDER BY i.CredentialId, j.LockingSystemId, j.LockingSystemExtension",
                    WithParameters("@deactivate", (int)ExportJobItemAction.Deactivate, "@gatewayPhi", gatewayPhi))
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialDeactivationNotification
                    {
                        LockingSystem = ToLockingSystem(row),
                        CredentialId = ToInt(row, "CredentialId"),
                        IsG1 = ToInt(row, "CredentialGeneration") == 1
                    })
                .ToList();
        }

        #endregion

        #region Import

        public void AddGatewayUpstreamMessage(GatewayUpstreamMessage message, int index)
        {
            // ReceivedAt is the local time this row is stored. Readers order by Id and not by
            // MessageIndex.
            ExecuteNonQuery("INSERT INTO GatewayUpstreamMessages (GatewayPhi, MessageIndex, CredentialId, LockId, RawData, Priority, OpCode, ReceivedAt)" +
                " VALUES (@gatewayPhi, @messageIndex, @credentialId, @lockId, @rawData, @priority, @opCode, @receivedAt)",
                WithParameters("@gatewayPhi", message.GatewayPhi, "@messageIndex", index, "@credentialId", message.CredentialId, "@lockId", message.LockId,
                    "@rawData", message.RawData, "@priority", message.Priority, "@opCode", message.OpCode, "@receivedAt", DateTime.Now));
        }

        public void LogGatewayUpstreamMessages()
        {
            // Copies every stored upstream message, whatever its type, so it has to run before
            // DeleteGatewayUpstreamMessages for rows to reach the log.
            ExecuteNonQuery("INSERT INTO x_VN_TD_Messages_Log (GatewayPhi, MessageIndex, CredentialId, LockId, RawData, ReceivedAt, LoggedAt)" +
                " SELECT GatewayPhi, MessageIndex, CredentialId, LockId, RawData, ReceivedAt, CURRENT_TIMESTAMP FROM GatewayUpstreamMessages ORDER BY Id", null);
        }

        public void DeleteGatewayUpstreamMessages()
        {
            ExecuteNonQuery("DELETE FROM GatewayUpstreamMessages", null);
        }

        /// <summary>
        /// Ordered by gateway and credential, so that repeated acknowledges are adjacent.
        /// </summary>
        public IEnumerable<CredentialDataTransferAcknowledgeMessage> GetCredentialDataTransferAcknowledgeMessages()
        {
            return GetUpstreamMessages<CredentialDataTransferAcknowledgeMessage>("Priority = @priority AND OpCode = @opCode ORDER BY GatewayPhi, CredentialId, Id",
                WithParameters("@priority", CredentialDataTransferAcknowledgePriority, "@opCode", CredentialDataTransferAcknowledgeOpCode));
        }

        public IEnumerable<CredentialDeactivationMessage> GetCredentialDeactivationMessages()
        {
            // Oldest stored first, by Id.
            return GetUpstreamMessages<CredentialDeactivationMessage>("Priority = @priority AND OpCode = @opCode ORDER BY Id",
                WithParameters("@priority", CredentialDeactivationPriority, "@opCode", CredentialDeactivationOpCode));
        }

        /// <summary>
        /// Returns the basic state messages read for a lock from the gateways of its locking system, oldest first.
        /// </summary>
        public IEnumerable<LockBasicStateMessage> GetLockBasicStateMessagesHistory(LockingSystem lockingSystem, int lockId)
        {
            // 0x10 >> 2 is 4, so op codes 2 and 2 | 4 = 6 both select basic state messages. EXISTS
            // keeps messages whose gateway device belongs to the given locking system, and
            // GetUpstreamMessages copies ReceivedAt into Date.
            return GetUpstreamMessages<LockBasicStateMessage>("LockId = @lockId AND Priority = @priority AND OpCode IN (@opCode, @opCodeWithBatteryWarning)" +
                " AND EXISTS (SELECT 1 FROM Devices g WHERE g.Phi = GatewayUpstreamMessages.GatewayPhi AND g.IsGateway <> 0" +
                " AND g.LockingSystemId = @lockingSystemId AND g.LockingSystemExtension = @lockingSystemExtension) ORDER BY ReceivedAt, Id",
                WithParameters("@lockId", lockId, "@priority", LockBasicStatePriority, "@opCode", LockBasicStateOpCode,
                    "@opCodeWithBatteryWarning", LockBasicStateOpCode | LockBasicStateBatteryWarningOpCodeBit,
                    "@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension));
        }

        public void DeleteCredentialDataTransferAcknowledgeMessages()
        {
            // Removes only acknowledge messages; the other types stay for their own readers.
            ExecuteNonQuery("DELETE FROM GatewayUpstreamMessages WHERE Priority = @priority AND OpCode = @opCode",
                WithParameters("@priority", CredentialDataTransferAcknowledgePriority, "@opCode", CredentialDataTransferAcknowledgeOpCode));
        }

        public void DeleteCredentialDeactivationMessages()
        {
            ExecuteNonQuery("DELETE FROM GatewayUpstreamMessages WHERE Priority = @priority AND OpCode = @opCode",
                WithParameters("@priority", CredentialDeactivationPriority, "@opCode", CredentialDeactivationOpCode));
        }

        /// <summary>
        /// Returns null when the gateway holds no such item.
        /// </summary>
        public int? GetCredentialDataListItemId(int gatewayPhi, int listObjectId, int credentialId, int messageId)
        {
            // MIN over no matching row still yields one row whose value is DB null, which becomes
            // null below.
            var id = ExecuteScalar<object>("SELECT MIN(Id) FROM CredentialDataListItems WHERE GatewayPhi = @gatewayPhi AND ListObjectId = @listObjectId" +
                " AND CredentialId = @credentialId AND MessageId = @messageId",
                WithParameters("@gatewayPhi", gatewayPhi, "@listObjectId", listObjectId, "@credentialId", credentialId, "@messageId", messageId));
            return id == null || id == DBNull.Value ? (int?)null : Convert.ToInt32(id);
        }

        public IEnumerable<CredentialMessage> GetCredentialMessages(int credentialDataListItemId)
        {
            return GetCredentialMessages("CredentialDataListItemId = @credentialDataListItemId", WithParameters("@credentialDataListItemId", credentialDataListItemId));
        }

        /// <summary>
        /// Moves the messages of a credential data list item into x_sorted_List_Log and frees the item.
        /// </summary>
        public void LogAndDeleteCredentialMessages(int credentialDataListItemId)
        {
            // The log insert comes first, since it joins the list item, which must still exist.
            // Messages are deleted before the item they reference, all in one transaction.
            ExecuteNonQueries(WithParameters("@credentialDataListItemId", credentialDataListItemId),
                "INSERT INTO x_sorted_List_Log (GatewayPhi, ListObjectId, CredentialId, MessageId, CredentialMessageId, ChangeRequestId, TimeConfigurationId, SequenceNumber, Contents, LoggedAt)" +
                " SELECT m.GatewayPhi, l.ListObjectId, m.CredentialId, l.MessageId, m.Id, m.ChangeRequestId, m.TimeConfigurationId, m.SequenceNumber, m.Contents, CURRENT_TIMESTAMP" +
                " FROM CredentialMessages m INNER JOIN CredentialDataListItems l ON l.Id = m.CredentialDataListItemId WHERE l.Id = @credentialDataListItemId ORDER BY m.Id",
                "DELETE FROM CredentialMessages WHERE CredentialDataListItemId = @credentialDataListItemId",
                "DELETE FROM CredentialDataListItems WHERE Id = @credentialDataListItemId");
        }

        public bool IsChangeRequestCredentialMessagePending(int gatewayPhi, int changeRequestId)
        {
            // LogAndDeleteCredentialMessages removes messages once handled, so a message counts as
            // pending until then. The time configuration check below works the same way.
            return Convert.ToInt32(ExecuteScalar<object>("SELECT COUNT(*) FROM CredentialMessages WHERE GatewayPhi = @gatewayPhi AND ChangeRequestId = @changeRequestId",
                WithParameters("@gatewayPhi", gatewayPhi, "@changeRequestId", changeRequestId))) > 0;
        }

        public bool IsTimeConfigurationCredentialMessagePending(int gatewayPhi, int timeConfigurationId)
        {
            return Convert.ToInt32(ExecuteScalar<object>("SELECT COUNT(*) FROM CredentialMessages WHERE GatewayPhi = @gatewayPhi AND TimeConfigurationId = @timeConfigurationId",
                WithParameters("@gatewayPhi", gatewayPhi, "@timeConfigurationId", timeConfigurationId))) > 0;
        }

        public DirectChangeRequestItem GetDirectChangeRequestItem(int id)
        {
            // Uses the same reader as the lists, so OrderIds and LockIds are filled in.
            return GetDirectChangeRequestItems("d.Id = @id", WithParameters("@id", id)).FirstOrDefault();
        }

        public void MarkDirectChangeRequestItemAsAcknowledged(int id)
        {
            ExecuteNonQuery("UPDATE DirectChangeRequestItems SET IsAcknowledged = 1 WHERE Id = @id", WithParameters("@id", id));
        }

        public CredentialTimeConfiguration GetCredentialTimeConfigurationSet(int id)
        {
            return GetTimeConfigurations("Id = @id", WithParameters("@id", id)).FirstOrDefault();
        }

        public void MarkCredentialTimeConfigurationSetAsAcknowledged(int id)
        {
            ExecuteNonQuery("UPDATE CredentialTimeConfigurations SET IsAcknowledged = 1 WHERE Id = @id", WithParameters("@id", id));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs the commands in one transaction.
        /// </summary>
        private void ExecuteNonQueries(Action<IDbCommand> commandModifier, params string[] commandTexts)
        {
            // A one-element modifier array makes ExecuteInTransaction run each text once; with a
            // null modifier only the transaction is attached.
            ExecuteInTransaction(new[] { commandModifier }, commandTexts);
        }

        /// <summary>
        /// Runs the commands in one transaction, once with each parameter set.
        /// </summary>
        private void ExecuteInTransaction(IEnumerable<Action<IDbCommand>> commandModifiers, params string[] commandTexts)
        {
            // All commands share this connection and transaction. An exception before Commit
            // leaves the transaction uncommitted, and disposing it rolls the work back.
            using (var connection = CreateConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Parameter sets form the outer loop and texts the inner one: sets A and B with
                // texts X and Y run X(A), Y(A), X(B), Y(B).
                foreach (var commandModifier in commandModifiers)
                {
                    foreach (var commandText in commandTexts)
                    {
                        ExecuteNonQuery(commandText, command =>
                            {
                                // Each command joins the transaction before the caller's modifier
                                // adds its parameters.
                                command.Transaction = transaction;
                                if (commandModifier != null)
                                {
                                    commandModifier(command);
                                }
                            }, connection);
                    }
                }
                transaction.Commit();
            }
        }

        private List<LockingSystemDevice> GetDevices(string condition, Action<IDbCommand> commandModifier)
        {
            // The condition follows WHERE verbatim and may carry ORDER BY; commandModifier binds
            // its parameters. ToList maps every row before returning.
            return ExecuteAndGetTable("SELECT " + DeviceColumns + " FROM Devices WHERE " + condition, commandModifier)
                .Rows.Cast<DataRow>()
                .Select(row => new LockingSystemDevice
                    {
                        LockingSystem = ToLockingSystem(row),
                        Id = ToInt(row, "Id"),
                        Type = (DeviceType)ToInt(row, "Type"),
                        State = (DeviceState)ToInt(row, "State"),
                        Phi = ToInt(row, "Phi"),
                        PhiExtension = ToInt(row, "PhiExtension"),
                        Dataset = ToInt(row, "Dataset"),
                        IsGateway = ToInt(row, "IsGateway") != 0,
                        ProfileRelease = ToInt(row, "ProfileRelease")
                    })
                .ToList();
        }

        /// <summary>
        /// Reads direct change request items (alias d) with their export job items as orders and locks.
        /// </summary>
        private List<DirectChangeRequestItem> GetDirectChangeRequestItems(string condition, Action<IDbCommand> commandModifier)
        {
            using (var connection = CreateConnection())
            {
                // Loads the export job items of the selected direct items through the join on
                // alias d, with the same condition and parameters, and groups them by
                // ChangeRequestItemId. The lookup gives an empty group for a direct item without
                // export job items, so its OrderIds and LockIds become empty arrays.
                var orders = ExecuteAndGetTable("SELECT i.ChangeRequestItemId, i.Id, i.LockId FROM ExportJobItems i INNER JOIN DirectChangeRequestItems d ON d.Id = i.ChangeRequestItemId" +
                        " WHERE " + condition + " ORDER BY i.Id", commandModifier, connection)
                    .Rows.Cast<DataRow>()
                    .ToLookup(row => ToInt(row, "ChangeRequestItemId"));

                // OrderIds follow export job item Id order, while LockIds are distinct and sorted:
                // locks 9, 4, 9 give [4, 9].
                return ExecuteAndGetTable("SELECT " + DirectChangeRequestItemColumns + " FROM DirectChangeRequestItems d WHERE " + condition +
                        " ORDER BY d.GatewayPhi, d.LockingSystemId, d.LockingSystemExtension, d.CredentialId, d.Action, d.Id", commandModifier, connection)
                    .Rows.Cast<DataRow>()
                    .Select(row => new DirectChangeRequestItem
                        {
                            Id = ToInt(row, "Id"),
                            ExportJobId = ToInt(row, "ExportJobId"),
                            GatewayPhi = ToInt(row, "GatewayPhi"),
                            LockingSystem = ToLockingSystem(row),
                            CredentialId = ToInt(row, "CredentialId"),
                            CredentialPhi = ToInt(row, "CredentialPhi"),
                            CredentialPhiExtension = ToInt(row, "CredentialPhiExtension"),
                            CredentialDataset = ToInt(row, "CredentialDataset"),
                            OrderIds = orders[ToInt(row, "Id")].Select(order => ToInt(order, "Id")).ToArray(),
                            LockIds = orders[ToInt(row, "Id")].Select(order => ToInt(order, "LockId")).Distinct().OrderBy(lockId => lockId).ToArray(),
                            IsImmediate = ToInt(row, "IsImmediate") != 0,
                            Action = (ExportJobItemAction)ToInt(row, "Action"),
                            LinkedChangeRequestItemId = ToNullableInt(row, "LinkedChangeRequestItemId")
                        })
                    .ToList();
            }
        }

        private List<CredentialTimeConfiguration> GetTimeConfigurations(string condition, Action<IDbCommand> commandModifier)
        {
            // The condition may carry its own ORDER BY, as
            // GetCredentialTimeConfigurationSetsNotHavingCredentialMessages passes.
            return ExecuteAndGetTable("SELECT " + TimeConfigurationColumns + " FROM CredentialTimeConfigurations WHERE " + condition, commandModifier)
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialTimeConfiguration
                    {
                        Id = ToInt(row, "Id"),
                        LockingSystem = ToLockingSystem(row),
                        CredentialId = ToInt(row, "CredentialId"),
                        G1CredentialId = ToInt(row, "G1CredentialId"),
                        TimezoneGroupG1 = ToInt(row, "TimezoneGroupG1"),
                        TimezoneGroupG2 = ToInt(row, "TimezoneGroupG2"),
                        ValidFrom = ToDateTime(row, "ValidFrom"),
                        ValidTo = ToDateTime(row, "ValidTo"),
                        ExpirationDeltaHours = ToInt(row, "ExpirationDeltaHours")
                    })
                .ToList();
        }

        private List<CredentialMessage> GetCredentialMessages(string condition, Action<IDbCommand> commandModifier)
        {
            // ORDER BY Id is appended here, so conditions passed in must not add their own.
            return ExecuteAndGetTable("SELECT " + CredentialMessageColumns + " FROM CredentialMessages WHERE " + condition + " ORDER BY Id", commandModifier)
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialMessage
                    {
                        Id = ToInt(row, "Id"),
                        CredentialId = ToInt(row, "CredentialId"),
                        ChangeRequestId = ToNullableInt(row, "ChangeRequestId"),
                        TimeConfigurationId = ToNullableInt(row, "TimeConfigurationId"),
                        Contents = (string)row["Contents"]
                    })
                .ToList();
        }

        private List<TMessage> GetUpstreamMessages<TMessage>(string condition, Action<IDbCommand> commandModifier)
            where TMessage : GatewayUpstreamMessage, new()
        {
            return ExecuteAndGetTable("SELECT " + UpstreamMessageColumns + " FROM GatewayUpstreamMessages WHERE " + condition, commandModifier)
                .Rows.Cast<DataRow>()
                .Select(row =>
                    {
                        var message = new TMessage
                            {
                                GatewayPhi = ToInt(row, "GatewayPhi"),
                                CredentialId = ToInt(row, "CredentialId"),
                                LockId = ToInt(row, "LockId"),
                                RawData = (string)row["RawData"]
                            };
                        // Only basic state messages get a Date, taken from ReceivedAt; other types
                        // get the four shared fields only.
                        var lockBasicStateMessage = message as LockBasicStateMessage;
                        if (lockBasicStateMessage != null)
                        {
                            lockBasicStateMessage.Date = ToDateTime(row, "ReceivedAt");
                        }
                        return message;
                    })
                .ToList();
        }

        private static LockingSystem ToLockingSystem(DataRow row)
        {
            return new LockingSystem { Id = ToInt(row, "LockingSystemId"), Extension = ToInt(row, "LockingSystemExtension") };
        }

        private static int? ToNullableInt(DataRow row, string column)
        {
            // DB null becomes null; any other value is read as ToInt reads it.
            return row[column] == DBNull.Value ? (int?)null : ToInt(row, column);
        }

        #endregion
    }
}
