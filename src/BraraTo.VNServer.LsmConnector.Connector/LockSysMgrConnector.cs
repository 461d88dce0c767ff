/*
 * Connects the VN server to the LSM SQLite database. It hands out pending VN server commands one
 * at a time and keeps the command last handed out as CurrentCommand. That command is used when
 * reading the abort flag, writing a result and writing log rows. It also reads locking systems,
 * devices, export jobs and time configurations, and writes back device data, credential
 * deactivations, battery warnings, progress and transfer marks. All access goes through the base
 * class's Execute helpers with named parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.Utilities.Databases;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.LsmConnector.Connector
{
    /// <summary>
    /// Reads the VN server's work from the LSM database and writes the results back (tables: stubs/lsm/lsm.sql).
    /// </summary>
    public class LockSysMgrConnector : DatabaseConnectorBase<SQLiteConnection, SQLiteCommand, SQLiteDataAdapter, SQLiteCommandBuilder>, ILockSysMgrConnector
    {
        #region Fields

        /// <summary>
        /// FailIfMissing makes opening the connection throw when the file does not exist, instead
        /// of creating an empty database.
        /// </summary>
        private const string ConnectionFormatString = "Data Source={0};FailIfMissing=True;";

        /// <summary>
        /// Commands handed out before; a command left without a result is not handed out again.
        /// </summary>
        private readonly HashSet<int> _handedOutCommandIds = new HashSet<int>();

        #endregion

        #region Construction & Destruction

        /// <summary>
        /// Touches no database: in standalone mode the path may be empty.
        /// </summary>
        /// <param name="lsmDatabasePath">Path of the LSM database file.</param>
        /// <param name="lsmDatabaseIsLocal">Selects the local engine of the field's database server; the file is read the same way either way here.</param>
        /// <param name="lsmCommandTimeout">Command timeout in seconds, -1 for the default.</param>
        public LockSysMgrConnector(string lsmDatabasePath, bool lsmDatabaseIsLocal, int lsmCommandTimeout)
            : base(string.Format(ConnectionFormatString, lsmDatabasePath), null, lsmCommandTimeout)
        {
        }

        #endregion

        #region Commands

        /// <summary>
        /// Set only by GetNextVNServerCommand, which sets it to null when nothing is pending. The
        /// abort check, the result write and the log writes all refer to this command.
        /// </summary>
        public VNServerCommand CurrentCommand { get; private set; }

        public bool IsCurrentCommandAborted
        {
            get
            {
                // The property is copied once so that the null check and the query use the same
                // command.
                var command = CurrentCommand;
                if (command == null)
                {
                    return false;
                }
                // Re-read from the database on every access, so an abort set in LSM while the
                // command is running is seen at the next check. Any nonzero Aborted value counts
                // as aborted.
                return ExecuteScalar<long>(@"SELECT Aborted FROM VNServerCommands WHERE Id = @id", WithParameters("@id", command.Id)) != 0;
            }
        }

        /// <summary>
        /// Picks the lowest-Id command that has no Result and has not been handed out by this
        /// instance. For example, if commands 3 and 5 are pending and 3 was handed out earlier, it
        /// returns 5.
        /// </summary>
        public VNServerCommand GetNextVNServerCommand()
        {
            var row = ExecuteAndGetTable(@"SELECT Id, Code FROM VNServerCommands WHERE Result IS NULL ORDER BY Id", null)
                .Rows.Cast<DataRow>()
                .FirstOrDefault(r => !_handedOutCommandIds.Contains(ToInt(r, "Id")));

            // When nothing qualifies, CurrentCommand becomes null. The abort check then returns
            // false and log messages are dropped.
            CurrentCommand = row == null ? null : new VNServerCommand { Id = ToInt(row, "Id"), Code = (VNServerCommandCode)ToInt(row, "Code") };
            if (CurrentCommand != null)
            {
                // The set lives as long as this connector and only grows, so each Id is returned
                // at most once per instance.
                _handedOutCommandIds.Add(CurrentCommand.Id);
            }
            return CurrentCommand;
        }

        /// <summary>
        /// Requires a current command, because CurrentCommand.Id is read unconditionally. Call
        /// GetNextVNServerCommand first.
        /// </summary>
        public void SetVNServerCommandResult(VNServerCommandResult result)
        {
            ExecuteNonQuery(@"UPDATE VNServerCommands SET Result = @result WHERE Id = @id",
                WithParameters("@result", (int)result, "@id", CurrentCommand.Id));
        }

        public void WriteCommandLogMessage(LogMessage message, params object[] args)
        {
            // Unpacks the LogMessage into the field-by-field overload; the type is stored as the
            // code returned by GetCode().
            WriteCommandLogMessage(message.Id, message.Type.GetCode(), message.DescriptionFormat, message.NestingLevel, message.ParameterDescriptions, args);
        }

        public void WriteCommandLogMessage(int messageId, int messageTypeCode, string descriptionFormat, int nestingLevel, string[] argDescriptions, params object[] args)
        {
            // The property is copied once so that the null check and the insert use the same
            // command id.
            var command = CurrentCommand;
            if (command == null)
            {
                // Without a current command the message is dropped silently instead of being
                // written under some other command.
                return;
            }
            // string.Format runs only when there are arguments, so a format with literal braces
            // and no arguments is stored as it is. For example, "Gateway {0} done" with args [12]
            // gives "Gateway 12 done".
            var text = args != null && args.Length > 0 ? string.Format(descriptionFormat, args) : descriptionFormat;
            // Each call adds a new log row tied to the current command's Id.
            ExecuteNonQuery(@"INSERT INTO VNServerCommandLog (CommandId, MessageId, MessageTypeCode, NestingLevel, Text) VALUES (@commandId, @messageId, @messageTypeCode, @nestingLevel, @text)",
                WithParameters("@commandId", command.Id, "@messageId", messageId, "@messageTypeCode", messageTypeCode, "@nestingLevel", nestingLevel, "@text", text));
        }

        #endregion

        #region Locking systems and devices

        /// <summary>
        /// Sorted by Id, then Extension. ToList reads everything at once, so enumerating the result
        /// does not query again.
        /// </summary>
        public IEnumerable<LockingSystem> GetLockingSystems()
        {
            return ExecuteAndGetTable(@"SELECT Id, Extension FROM LockingSystems ORDER BY Id, Extension", null)
                .Rows.Cast<DataRow>()
                .Select(row => new LockingSystem { Id = ToInt(row, "Id"), Extension = ToInt(row, "Extension") })
                .ToList();
        }

        /// <summary>
        /// With changedOnly, returns the devices LSM marked changed and clears their mark in the same transaction.
        /// </summary>
        public IEnumerable<LockingSystemDevice> GetDevices(LockingSystem lockingSystem, bool changedOnly)
        {
            // One parameter set serves both statements. changedOnly goes in as 0 or 1 because the
            // SQL compares it with an integer.
            var parameters = WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension, "@changedOnly", changedOnly ? 1 : 0);
            DataTable table;
            // The select and the clearing update run on the connection the transaction was begun
            // on.
            using (var connection = CreateConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // "@changedOnly = 0 OR Changed = 1" lets one statement serve both modes: with 0
                // every device of the locking system is returned, with 1 only the marked ones.
                table = ExecuteAndGetTable(@"SELECT Id, Type, State, Phi, PhiExtension, Dataset, ProfileRelease FROM Devices WHERE LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension AND (@changedOnly = 0 OR Changed = 1)",
                    parameters, connection);
                if (changedOnly)
                {
                    // Clears only the marks of the rows just read, within the same transaction.
                    ExecuteNonQuery(@"UPDATE Devices SET Changed = 0 WHERE LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension AND Changed = 1",
                        parameters, connection);
                }
                // A throw before this line skips the commit, so the cleared marks are not
                // committed and the devices stay marked.
                transaction.Commit();
            }

            // Rows are mapped only after the connection is disposed; the DataTable already holds
            // all the data.
            return table.Rows.Cast<DataRow>()
                .Select(row =>
                    {
                        // The type is read first because both Type and IsGateway come from it.
                        var type = (DeviceType)ToInt(row, "Type");
                        // IsGateway is true only for Gateway and GatewayWithCharger; every other
                        // type gives false.
                        return new LockingSystemDevice
                            {
                                LockingSystem = lockingSystem,
                                Id = ToInt(row, "Id"),
                                Type = type,
                                State = (DeviceState)ToInt(row, "State"),
                                Phi = ToInt(row, "Phi"),
                                PhiExtension = ToInt(row, "PhiExtension"),
                                Dataset = ToInt(row, "Dataset"),
                                IsGateway = type == DeviceType.Gateway || type == DeviceType.GatewayWithCharger,
                                ProfileRelease = ToInt(row, "ProfileRelease")
                            };
                    })
                .ToList();
        }

        /// <summary>
        /// Looks up the stored data for one device and dataset, identified by Phi, PhiExtension,
        /// type and dataset number.
        /// </summary>
        public LockingSystemDeviceData GetDeviceData(int phi, int phiExtension, DeviceType deviceType, int dataset)
        {
            // First() throws InvalidOperationException where LSM holds no data; the SVStack callback handler catches it.
            var row = ExecuteAndGetTable(@"SELECT Version, ProgMem, Data FROM DeviceData WHERE Phi = @phi AND PhiExtension = @phiExtension AND DeviceType = @deviceType AND Dataset = @dataset",
                    WithParameters("@phi", phi, "@phiExtension", phiExtension, "@deviceType", (int)deviceType, "@dataset", dataset))
                .Rows.Cast<DataRow>()
                .First();
            // Data is cast straight to byte[], so the column must hold a blob; a NULL value
            // arrives as DBNull and does not cast.
            return new LockingSystemDeviceData { Version = ToInt(row, "Version"), ProgMem = ToInt(row, "ProgMem"), Data = (byte[])row["Data"] };
        }

        /// <summary>
        /// Uses the same key fields as GetDeviceData, so what is written here is what that method
        /// reads back.
        /// </summary>
        public void SetDeviceData(int phi, int phiExtension, DeviceType deviceType, int dataset, LockingSystemDeviceData deviceData)
        {
            // If the row conflicts with a unique key of DeviceData, INSERT OR REPLACE deletes the
            // old row and inserts this one, so a repeated write overwrites rather than fails.
            ExecuteNonQuery(@"INSERT OR REPLACE INTO DeviceData (Phi, PhiExtension, DeviceType, Dataset, Version, ProgMem, Data) VALUES (@phi, @phiExtension, @deviceType, @dataset, @version, @progMem, @data)",
                WithParameters("@phi", phi, "@phiExtension", phiExtension, "@deviceType", (int)deviceType, "@dataset", dataset,
                               "@version", deviceData.Version, "@progMem", deviceData.ProgMem, "@data", deviceData.Data));
        }

        /// <summary>
        /// Adds one row per call. Booleans are stored as 0/1 and the gateway type as its enum
        /// value.
        /// </summary>
        public void SetCredentialDeactivated(LockingSystem lockingSystem, int lockId, int lockSlaveId, int deactivatedCredentialId, bool credentialIsG1, DeviceType gatewayType)
        {
            ExecuteNonQuery(@"INSERT INTO DeactivatedCredentials (LockingSystemId, LockingSystemExtension, LockId, LockSlaveId, CredentialId, CredentialIsG1, GatewayType) VALUES (@lockingSystemId, @lockingSystemExtension, @lockId, @lockSlaveId, @credentialId, @credentialIsG1, @gatewayType)",
                WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension, "@lockId", lockId, "@lockSlaveId", lockSlaveId,
                               "@credentialId", deactivatedCredentialId, "@credentialIsG1", credentialIsG1 ? 1 : 0, "@gatewayType", (int)gatewayType));
        }

        /// <summary>
        /// Upserts the warning for one lock, with the flag stored as 0/1.
        /// </summary>
        public void SetLockBatteryWarning(LockingSystem lockingSystem, int lockId, bool isBatteryWarning)
        {
            // INSERT OR REPLACE makes a repeated report overwrite the earlier value when the
            // lock's key is unique in the table.
            ExecuteNonQuery(@"INSERT OR REPLACE INTO LockBatteryWarnings (LockingSystemId, LockingSystemExtension, LockId, BatteryWarning) VALUES (@lockingSystemId, @lockingSystemExtension, @lockId, @batteryWarning)",
                WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension, "@lockId", lockId, "@batteryWarning", isBatteryWarning ? 1 : 0));
        }

        #endregion

        #region Export jobs and time configurations

        /// <summary>
        /// Returns the jobs of one locking system in Id order. Each job refers to the very
        /// LockingSystem object that was passed in.
        /// </summary>
        public IEnumerable<ExportJob> GetExportJobs(LockingSystem lockingSystem)
        {
            return ExecuteAndGetTable(@"SELECT Id, GatewayPhi, IssueDateTime, DueDate, ExpiryDate, ExpiryWarningDate, ProfileRelease, CheckOnly, State FROM ExportJobs WHERE LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension ORDER BY Id",
                    WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension))
                .Rows.Cast<DataRow>()
                .Select(row => new ExportJob
                    {
                        LockingSystem = lockingSystem,
                        Id = ToInt(row, "Id"),
                        GatewayPhi = ToInt(row, "GatewayPhi"),
                        IssueDateTime = ToDateTime(row, "IssueDateTime"),
                        DueDate = ToDateTime(row, "DueDate"),
                        ExpiryDate = ToDateTime(row, "ExpiryDate"),
                        ExpiryWarningDate = ToDateTime(row, "ExpiryWarningDate"),
                        ProfileRelease = ToInt(row, "ProfileRelease"),
                        CheckOnly = ToInt(row, "CheckOnly") != 0,
                        State = (ExportJobState)ToInt(row, "State")
                    })
                .ToList();
        }

        /// <summary>
        /// Items are sorted by Id and each one refers to the ExportJob passed in.
        /// </summary>
        public IEnumerable<ExportJobItem> GetExportJobItems(ExportJob exportJob)
        {
            return ExecuteAndGetTable(@"SELECT Id, LockId, CredentialId, TransportCredentialId, TransportType, CredentialGeneration, Action, LockPriority, State, Cancel FROM ExportJobItems WHERE ExportJobId = @exportJobId ORDER BY Id",
                    WithParameters("@exportJobId", exportJob.Id))
                .Rows.Cast<DataRow>()
                .Select(row => new ExportJobItem
                    {
                        Id = ToInt(row, "Id"),
                        ExportJob = exportJob,
                        LockId = ToInt(row, "LockId"),
                        CredentialId = ToInt(row, "CredentialId"),
                        TransportCredentialId = ToInt(row, "TransportCredentialId"),
                        TransportType = (ExportJobItemTransportType)ToInt(row, "TransportType"),
                        CredentialGeneration = (short)ToInt(row, "CredentialGeneration"),
                        Action = (ExportJobItemAction)ToInt(row, "Action"),
                        LockPriority = ToInt(row, "LockPriority") != 0,
                        State = (ExportJobItemState)ToInt(row, "State"),
                        Cancel = ToInt(row, "Cancel") != 0
                    })
                .ToList();
        }

        /// <summary>
        /// Updates the job row by Id; no other column changes.
        /// </summary>
        public void SetExportJobState(int exportJobId, ExportJobState state)
        {
            ExecuteNonQuery(@"UPDATE ExportJobs SET State = @state WHERE Id = @id", WithParameters("@state", (int)state, "@id", exportJobId));
        }

        /// <summary>
        /// Keeps per export job the highest credential id transmitted and the lock filter it went with.
        /// </summary>
        public void ReportExportJobTransmissionProgress(int exportJobId, int highestCredentialId, string lockFilter)
        {
            // Upsert keyed on ExportJobId. MAX keeps the highest credential id ever reported,
            // while LockFilter and ReportedAt take the latest call. For example, reporting 40
            // after 57 keeps 57 but stores the new filter.
            ExecuteNonQuery(@"INSERT INTO TransmissionProgress (ExportJobId, HighestCredentialId, LockFilter) VALUES (@exportJobId, @highestCredentialId, @lockFilter)
                              ON CONFLICT (ExportJobId) DO UPDATE SET HighestCredentialId = MAX(HighestCredentialId, excluded.HighestCredentialId), LockFilter = excluded.LockFilter, ReportedAt = CURRENT_TIMESTAMP",
                WithParameters("@exportJobId", exportJobId, "@highestCredentialId", highestCredentialId, "@lockFilter", lockFilter));
        }

        /// <summary>
        /// An order is an export job item: the lock has acknowledged it, so it is done.
        /// </summary>
        public void ReportDirectChangeRequestOrderAsAcknowledged(int orderId)
        {
            // The order id is used as an ExportJobItems Id, and the item state is set to
            // DoneByCredential.
            ExecuteNonQuery(@"UPDATE ExportJobItems SET State = @state WHERE Id = @id", WithParameters("@state", (int)ExportJobItemState.DoneByCredential, "@id", orderId));
        }

        /// <summary>
        /// Returns the time configurations not yet transferred.
        /// </summary>
        public IEnumerable<CredentialTimeConfiguration> GetCredentialTimeConfigurationSets(LockingSystem lockingSystem)
        {
            // Only rows with Transferred = 0 are returned, in Id order. Once
            // SetCredentialTimeConfiguration marks a row, it drops out of the next call.
            return ExecuteAndGetTable(@"SELECT Id, CredentialId, G1CredentialId, TimezoneGroupG1, TimezoneGroupG2, ValidFrom, ValidTo, ExpirationDeltaHours FROM TimeConfigurations WHERE LockingSystemId = @lockingSystemId AND LockingSystemExtension = @lockingSystemExtension AND Transferred = 0 ORDER BY Id",
                    WithParameters("@lockingSystemId", lockingSystem.Id, "@lockingSystemExtension", lockingSystem.Extension))
                .Rows.Cast<DataRow>()
                .Select(row => new CredentialTimeConfiguration
                    {
                        Id = ToInt(row, "Id"),
                        LockingSystem = lockingSystem,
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

        /// <summary>
        /// Only the Id of the argument is used. The row is marked transferred and is no longer
        /// returned by GetCredentialTimeConfigurationSets.
        /// </summary>
        public void SetCredentialTimeConfiguration(CredentialTimeConfiguration timeConfiguration)
        {
            ExecuteNonQuery(@"UPDATE TimeConfigurations SET Transferred = 1 WHERE Id = @id", WithParameters("@id", timeConfiguration.Id));
        }

        #endregion
    }
}
