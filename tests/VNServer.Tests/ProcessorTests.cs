/*
 * Runs CommandProcessor end to end with the real cache connector, LSM connector, SVStack and
 * processing classes. The nested Gateways class answers the stack's callbacks: it records each
 * write and serves upstream records by read index. Each test queues commands in the LSM database
 * and calls ProcessNewCommands once. It then checks command results, LSM rows, cache contents and
 * gateway writes. The constructor replaces the global Infrastructure.Logger and the global
 * callback handler, and Dispose restores the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraraTo.DeviceStack;
using BraraTo.VNServer.ApplicationIntegration.Integration;
using BraraTo.VNServer.CNServerConnector.Connector;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.LsmConnector.Logging;
using BraraTo.VNServer.SVStackConnector.Connector;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VirtualNetworkProcessor;
using BraraTo.VNServer.VirtualNetworkProcessor.Processing;
using BraraTo.VNServer.VNCacheConnector.Connector;
using Xunit;

namespace VNServer.Tests
{
    /// <summary>
    /// The processors joined as ObjectFactory joins them, on a cache database from the schema, an LSM stand-in
    /// database, the SVStack assembly and its callbacks through a CN server connector that plays the gateways.
    /// </summary>
    [Collection("SVStack")]
    public class ProcessorTests : IDisposable
    {
        /// <summary>
        /// One locking system with devices of types 6, 1 and 2 (phis 1001, 2001, 3001), and one
        /// export job for gateway 1001 with a single item for lock 1 and credential 1.
        /// </summary>
        private const string LockingSystemRows = @"INSERT INTO LockingSystems (Id, Extension) VALUES (1, 0);
            INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 6, 1001);
            INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 1, 2001);
            INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 2, 3001);
            INSERT INTO ExportJobs (Id, LockingSystemId, GatewayPhi) VALUES (1, 1, 1001);
            INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId, Action) VALUES (1, 1, 1, 1, 1);";

        /// <summary>
        /// Read ignores the phi and returns the record at the given index, or an empty string past
        /// the end. Every gateway therefore sees the same records, and sees no more upstream data
        /// once Records is used up.
        /// </summary>
        private class Gateways : ICommNodeServerConnector
        {
            public readonly List<string> Writes = new List<string>();
            public readonly List<string> Records = new List<string>();

            /// <summary>
            /// The phi is kept in front of the payload so assertions can match gateway and payload
            /// in one string.
            /// </summary>
            public void Write(int phi, string payload, string header, int writeSlowTimeoutMs) { Writes.Add(phi + " " + payload); }
            public string Read(int phi, int index, int responseLength) { return index < Records.Count ? Records[index] : ""; }
            /// <summary>
            /// Any public read or EAS call fails the test by throwing.
            /// </summary>
            public string ReadPublic(int phi, int page) { throw new NotSupportedException(); }
            public string GetEas(int phi, int dataset, string hEAS, string payload) { throw new NotSupportedException(); }
            public void Start() { }
            public bool ConnectionEstablished { get { return true; } }
            public void Dispose() { }
        }

        /// <summary>
        /// Captured when the test object is built, so Dispose can put back the logger the
        /// constructor replaces.
        /// </summary>
        private readonly ILogger _previousLogger = Infrastructure.Logger;
        private readonly Gateways _gateways = new Gateways();
        private readonly string _lsmPath;
        private readonly CacheConnector _cache;
        private readonly CommandProcessor _processor;

        public ProcessorTests()
        {
            var devices = TestFiles.CreateDatabase(TestFiles.TempPath(".svd"), "stubs/Devices.sql");
            SVStack.Initialize(TestFiles.TempPath("_2.log"), false);
            // The stack must open the device database with return code 0 before any test runs.
            Assert.Equal(0, SVStack.Initialize(devices, null));
            _lsmPath = TestFiles.CreateDatabase(TestFiles.TempPath(".lsm.db"), "stubs/lsm/lsm.sql", LockingSystemRows);
            // The cache is created from the cache connector's own schema script, so it starts with
            // no gateways.
            _cache = new CacheConnector(TestFiles.CreateDatabase(TestFiles.TempPath(".svd"), "src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql"));
            var lsm = new LockSysMgrConnector(_lsmPath, false, -1);
            var stack = new StackConnector();
            // User messages go through LsmFeedbackLogSink into VNServerCommandLog under the
            // command being processed, where the tests count them.
            Infrastructure.Logger = new Logger(new Dictionary<SinkType, ILogSink> { { SinkType.User, new LsmFeedbackLogSink(lsm) } });
            // All processors share the one LockSysMgrConnector and CacheConnector. Each therefore
            // sees the same current command and the same cached data.
            _processor = new CommandProcessor(lsm, new GatewayProcessor(lsm, _cache, stack, 0, new int[0][]),
                new DeviceCache(lsm, _cache), new ExportDataPreprocessor(lsm, _cache, stack), new ImportDataPostprocessor(lsm, _cache, stack));
            // The stack calls back into this handler, which writes and reads through _gateways, so
            // sending and receiving need no network.
            CallbackRegistry.VNServerCallbacks = new SVStackVNServerCallbackHandler(_gateways, lsm, _cache);
        }

        public void Dispose()
        {
            Infrastructure.Logger = _previousLogger;
        }

        private object Lsm(string sql)
        {
            return TestFiles.Execute(_lsmPath, sql);
        }

        [Fact]
        public void ResetExportAndSynchronize_CarryTheExportToTheGatewayAndItsMessagesBackToLsm()
        {
            // Ids follow insertion order, so Reset (100) runs as command 1, then 101 and 102, the
            // export and the synchronize named in the test.
            Lsm("INSERT INTO VNServerCommands (Code) VALUES (100), (101), (102)");
            // Upstream records: the acknowledge of credential 1's first message, and a battery warning of lock 1.
            _gateways.Records.AddRange(new[] { "00010000060101", "000000011A3412" });

            // A single call processes all three queued commands.
            _processor.ProcessNewCommands();

            // Result 10 is the success result; the failure test below sets it against 11 and 12.
            Assert.Equal(3L, Lsm("SELECT COUNT(*) FROM VNServerCommands WHERE Result = 10"));
            // Reset: the device cache holds the gateway, whose list was written.
            Assert.Equal(new[] { 1001 }, _cache.GetAllGateways().Select(gateway => gateway.Phi));
            // Reset sends the gateway's list first, so the first write goes to phi 1001.
            Assert.StartsWith("1001 ", _gateways.Writes.First());
            // Export: the job was fetched, its credential message reached the gateway and the progress LSM.
            Assert.Equal(2L, Lsm("SELECT State FROM ExportJobs WHERE Id = 1"));
            // 000BB9 is transponder phi 3001 in hex, so this finds the credential data among the
            // writes.
            Assert.Contains(_gateways.Writes, write => write.Contains("000BB9"));
            Assert.Equal(1L, Lsm("SELECT HighestCredentialId FROM TransmissionProgress WHERE ExportJobId = 1"));
            // Synchronize: the acknowledge marks the order done, the battery warning reaches LSM.
            Assert.Equal(2L, Lsm("SELECT State FROM ExportJobItems WHERE Id = 1"));
            Assert.Equal(1L, Lsm("SELECT BatteryWarning FROM LockBatteryWarnings WHERE LockId = 1"));
            // Command 2 is the export; its rows with message id 18 were written by the feedback
            // sink.
            Assert.True((long)Lsm("SELECT COUNT(*) FROM VNServerCommandLog WHERE CommandId = 2 AND MessageId = 18") > 0);
        }

        [Fact]
        public void DeactivationNotifications_ReachTheGatewayWithTheirExportJob_NotAgainOnSynchronize()
        {
            // Setting every item's action to 2 makes the export carry a deactivation notification.
            // Single then requires exactly one write to 1001 starting with 130006, so Synchronize
            // must not send it again.
            Lsm("UPDATE ExportJobItems SET Action = 2; INSERT INTO VNServerCommands (Code) VALUES (100), (101), (102)");

            _processor.ProcessNewCommands();

            Assert.Equal(3L, Lsm("SELECT COUNT(*) FROM VNServerCommands WHERE Result = 10"));
            Assert.Single(_gateways.Writes, write => write.StartsWith("1001 130006"));
        }

        [Fact]
        public void AnErrorEndsACommandAsFailedAndIsLogged_AnAbortSetInLsmEndsItAsAborted()
        {
            // Command 1 exports before any Reset, so no gateway is known and it fails with 11,
            // logging one row of message type code 1 with the cause. Reset (2) then succeeds with
            // 10, and export 3, flagged aborted before the run, ends with 12.
            Lsm("INSERT INTO VNServerCommands (Id, Code) VALUES (1, 101), (2, 100), (3, 101); UPDATE VNServerCommands SET Aborted = 1 WHERE Id = 3");

            _processor.ProcessNewCommands();

            Assert.Equal(11L, Lsm("SELECT Result FROM VNServerCommands WHERE Id = 1"));
            Assert.Equal(1L, Lsm("SELECT COUNT(*) FROM VNServerCommandLog WHERE CommandId = 1 AND MessageTypeCode = 1 AND Text LIKE '%No gateways are known%'"));
            Assert.Equal(10L, Lsm("SELECT Result FROM VNServerCommands WHERE Id = 2"));
            Assert.Equal(12L, Lsm("SELECT Result FROM VNServerCommands WHERE Id = 3"));
        }
    }
}
