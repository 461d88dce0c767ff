/*
 * Stand-in for the native core of the device stack SVStack (src/BraraTo.DeviceStack/Module1*.cs, native
 * C++, not rebuilt): the members of the partial class SVStack that the managed face and the server
 * call. It opens the device database (SQLite), builds credential data and gateway messages from its
 * inputs, and reaches the gateways only through CallbackRegistry.VNServerCallbacks (Write, Read).
 * The stack's own log lines go to the log file given to Initialize, each with the current command id.
 *
 * Formats (all hex, numbers big-endian):
 * - credential data: phi(4) phiExtension(2) type(1) dataset(1) tidG1(2) timezoneGroupG1(1)
 *   timezoneGroupG2(1) validFrom(6) validTo(6) expirationDeltaHours(2) grantCount(2) grantLockIds(2 each)
 *   revokeCount(2) revokeLockIds(2 each), a date being year(2) month(1) day(1) hour(1) minute(1);
 *   cut into portions of at most 64 bytes (32 for a gateway with the EAP size bug), each portion being
 *   portionNumber(1, from 1) portionCount(1) data.
 * - gateway message: query(1: 01 write, 02 read) config(1) payloadLength(1) payload.
 * - upstream record (Read with index 0, 1, 2... until an empty or all-zero one): credentialId(2) lockId(2)
 *   rawData(3); the read asks for 5 more bytes, the security trailer that the CN server connector strips.
 * - packet written to a gateway: header kind(1: 01 data block, 02 deactivation notification)
 *   packetNumber(2, from 1) packetCount(2), then the payload; header and payload at most 148 bytes.
 * - command in a payload: code(1) bodyLength(2) body.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DrvBaseLib;

namespace BraraTo.DeviceStack
{
    public partial class SVStack
    {
        /// <summary>
        /// Returned by Initialize when the device database cannot be opened or read.
        /// </summary>
        private const int DeviceDatabaseError = 52;

        internal const int WriteSlowTimeoutMs = 200;

        private const int UpstreamRecordLength = 7;
        private const int SecurityTrailerLength = 5;

        private static readonly object _lock = new object();

        private static bool _isRunningStandalone;

        private static string _logfilePath;

        private static int _commandId;

        private static SQLiteConnection _deviceDatabase;

        /// <summary>
        /// Sets the mode and the file the stack appends its own log lines to.
        /// </summary>
        public static void Initialize(string logfilePath, bool isRunningStandalone)
        {
            _logfilePath = logfilePath;
            _isRunningStandalone = isRunningStandalone;
            Log("Device stack {0} initialized, standalone mode {1}.", GetDriverVersion(), isRunningStandalone);
        }

        /// <summary>
        /// Opens the device database and reads its version; returns 0, or DeviceDatabaseError.
        /// The second argument is not used by the stand-in.
        /// </summary>
        public static int Initialize(string deviceDatabasePath, string options)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = deviceDatabasePath, FailIfMissing = true };
            var connection = new SQLiteConnection(builder.ConnectionString);
            try
            {
                connection.Open();
                lock (_lock)
                {
                    _deviceDatabase = connection;
                }
                Log("Device database {0} opened, version {1}.", deviceDatabasePath, GetDeviceDatabaseVersion());
                return 0;
            }
            catch (Exception x)
            {
                Log("Opening device database {0} failed: {1}", deviceDatabasePath, x.Message);
                lock (_lock)
                {
                    _deviceDatabase = null;
                }
                connection.Dispose();
                return DeviceDatabaseError;
            }
        }

        public static void SetLegacyLoggerCommandId(int commandId)
        {
            _commandId = commandId;
        }

        private static bool GetIsRunningStandalone()
        {
            return _isRunningStandalone;
        }

        private static string GetDriverVersion()
        {
            return typeof(SVStack).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Selects the column from the table where the condition holds and returns the value of the
        /// row at the index, or the default value when there is no such row or the value is null.
        /// </summary>
        private static string GetReaderData(string column, string table, string where, int index, string defaultValue)
        {
            lock (_lock)
            {
                using (var command = _deviceDatabase.CreateCommand())
                {
                    command.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2}", column, table, where);
                    using (var reader = command.ExecuteReader())
                    {
                        for (int row = 0; reader.Read(); row++)
                        {
                            if (row == index)
                            {
                                return reader.IsDBNull(0) ? defaultValue : Convert.ToString(reader.GetValue(0));
                            }
                        }
                    }
                }
            }
            return defaultValue;
        }

        private static string WriteQuery(int config, string payload)
        {
            return WrapQuery(1, config, payload);
        }

        private static string ReadQuery(int config, string payload)
        {
            return WrapQuery(2, config, payload);
        }

        private static string WrapQuery(int query, int config, string payload)
        {
            var message = new List<byte>();
            AddValue(message, query, 1);
            AddValue(message, config, 1);
            AddValue(message, payload.Length / 2, 1);
            message.AddRange(Convert.FromHexString(payload));
            return Convert.ToHexString(message.ToArray());
        }

        /// <summary>
        /// The battery state is the bit values of the latest part, 0 when there is none.
        /// </summary>
        private static int FillContentWriteMessage(int phi, List<t_VN_OP_BASIC_STATE> parts)
        {
            var latest = parts.OrderBy(part => part.DateTime).LastOrDefault();
            return latest == null ? 0 : latest.BitValues;
        }

        /// <summary>
        /// Encodes the credential, the locks to grant and revoke and the time settings, cut into
        /// portions (hex) of at most 64 bytes, 32 for a gateway with the EAP size bug.
        /// </summary>
        public static string[] CreateCredentialData(int phi, int phiExtension, int deviceTypeAsInt, int dataset,
            int[] lockIdsToGrant, int[] lockIdsToRevoke, int timezoneGroupG2, DateTime validFrom, DateTime validTo,
            int expirationDeltaHours, int tidG1, int timezoneGroupG1, bool gatewayHasEapSizeBug)
        {
            var data = new List<byte>();
            AddValue(data, phi, 4);
            AddValue(data, phiExtension, 2);
            AddValue(data, deviceTypeAsInt, 1);
            AddValue(data, dataset, 1);
            AddValue(data, tidG1, 2);
            AddValue(data, timezoneGroupG1, 1);
            AddValue(data, timezoneGroupG2, 1);
            AddDate(data, validFrom);
            AddDate(data, validTo);
            AddValue(data, expirationDeltaHours, 2);
            AddValue(data, lockIdsToGrant.Length, 2);
            foreach (int lockId in lockIdsToGrant)
            {
                AddValue(data, lockId, 2);
            }
            AddValue(data, lockIdsToRevoke.Length, 2);
            foreach (int lockId in lockIdsToRevoke)
            {
                AddValue(data, lockId, 2);
            }

            int portionDataSize = (gatewayHasEapSizeBug ? 32 : 64) - 2;
            int count = (data.Count + portionDataSize - 1) / portionDataSize;
            var result = new string[count];
            for (int i = 0; i < count; i++)
            {
                var portion = new List<byte>();
                AddValue(portion, i + 1, 1);
                AddValue(portion, count, 1);
                portion.AddRange(data.Skip(i * portionDataSize).Take(portionDataSize));
                result[i] = Convert.ToHexString(portion.ToArray());
            }
            Log("Credential data for phi {0}: {1} portion(s).", phi, count);
            return result;
        }

        /// <summary>
        /// Reads the gateway's upstream records from index 0 on until an empty one.
        /// </summary>
        public static IEnumerable<GatewayUpstreamMessageInfo> ReadGatewayUpstreamMessages(int gatewayPhi)
        {
            var result = new List<GatewayUpstreamMessageInfo>();
            for (int index = 0; ; index++)
            {
                string record;
                try
                {
                    record = CallbackRegistry.VNServerCallbacks.Read(gatewayPhi, index, UpstreamRecordLength + SecurityTrailerLength);
                }
                catch (Exception x)
                {
                    Log("Reading upstream record {0} of gateway {1} failed: {2}", index, gatewayPhi, x.Message);
                    throw new AccessingGatewayFailedException(string.Format("Reading gateway {0} failed.", gatewayPhi), x, null);
                }
                if (string.IsNullOrEmpty(record) || record.Trim('0').Length == 0)
                {
                    break;
                }
                result.Add(new GatewayUpstreamMessageInfo
                {
                    GatewayPhi = gatewayPhi,
                    CredentialId = Convert.ToInt32(record.Substring(0, 4), 16),
                    LockId = Convert.ToInt32(record.Substring(4, 4), 16),
                    RawData = record.Substring(8, 6)
                });
            }
            Log("Read {0} upstream record(s) of gateway {1}.", result.Count, gatewayPhi);
            return result;
        }

        /// <summary>
        /// Writes one notification packet holding the two credentials to deactivate (code 13,
        /// body G1 flag(1) credential id(2) for each).
        /// </summary>
        public static void SendCredentialDeactivationNotificationsToGateway(int gatewayPhi, bool isG1a, int idA, bool isG1b, int idB)
        {
            var body = new List<byte>();
            AddValue(body, isG1a ? 1 : 0, 1);
            AddValue(body, idA, 2);
            AddValue(body, isG1b ? 1 : 0, 1);
            AddValue(body, idB, 2);
            var payload = new List<byte>();
            AddCommand(payload, 0x13, body);
            try
            {
                CallbackRegistry.VNServerCallbacks.Write(gatewayPhi, Convert.ToHexString(payload.ToArray()), PacketHeader(2, 1, 1), WriteSlowTimeoutMs);
            }
            catch (Exception x)
            {
                Log("Writing deactivation notifications to gateway {0} failed: {1}", gatewayPhi, x.Message);
                throw new AccessingGatewayFailedException(string.Format("Writing gateway {0} failed.", gatewayPhi), x, null);
            }
            Log("Deactivation notifications for {0}, {1} written to gateway {2}.", idA, idB, gatewayPhi);
        }

        /// <summary>
        /// The stand-in keeps one credential data list per gateway; its id comes from the gateway phi
        /// (the device data is not needed for it).
        /// </summary>
        public static int GetCredentialDataListObjectId(int gatewayPhi, string deviceData)
        {
            return gatewayPhi & 0xFFFF;
        }

        internal static void AddValue(List<byte> data, int value, int length)
        {
            for (int shift = (length - 1) * 8; shift >= 0; shift -= 8)
            {
                data.Add((byte)(value >> shift));
            }
        }

        internal static void AddCommand(List<byte> data, int code, List<byte> body)
        {
            AddValue(data, code, 1);
            AddValue(data, body.Count, 2);
            data.AddRange(body);
        }

        internal static string PacketHeader(int kind, int packetNumber, int packetCount)
        {
            var header = new List<byte>();
            AddValue(header, kind, 1);
            AddValue(header, packetNumber, 2);
            AddValue(header, packetCount, 2);
            return Convert.ToHexString(header.ToArray());
        }

        private static void AddDate(List<byte> data, DateTime date)
        {
            AddValue(data, date.Year, 2);
            AddValue(data, date.Month, 1);
            AddValue(data, date.Day, 1);
            AddValue(data, date.Hour, 1);
            AddValue(data, date.Minute, 1);
        }

        internal static void Log(string format, params object[] args)
        {
            if (_logfilePath == null)
            {
                return;
            }
            lock (_lock)
            {
                File.AppendAllText(_logfilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [command {1}] {2}{3}",
                    DateTime.Now, _commandId, string.Format(format, args), Environment.NewLine));
            }
        }
    }
}
