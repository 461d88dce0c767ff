/*
 * Tests LockSysMgrConnector against a new SQLite database built for each test from the LSM schema
 * script. They check that pending VN server commands come out in Id order and only once, that the
 * abort flag is read live from the table, and that the result is written back. They also cover the
 * feedback log sink that copies user messages into the current command's log, storing and reading
 * device data, and the changed-device mark. No test shares a database with another.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.LsmConnector.Logging;
using BraraTo.VNServer.Utilities.Logging;
using Xunit;

namespace VNServer.Tests
{
    public class LsmConnectorTests
    {
        /// <summary>
        /// A fresh LSM stand-in database made from stubs/lsm/lsm.sql, with the given rows.
        /// </summary>
        private static string CreateLsmDatabase(string rows)
        {
            return TestFiles.CreateDatabase(TestFiles.TempPath(".lsm.db"), "stubs/lsm/lsm.sql", rows);
        }

        /// <summary>
        /// The assertions compare against long literals because SQLite hands integer values back as
        /// Int64, boxed in the returned object.
        /// </summary>
        private static object Execute(string path, string sql)
        {
            return TestFiles.Execute(path, sql);
        }

        [Fact]
        public void Commands_ComeOutOldestFirstOnce_ThenNull_AndResultAndAbortFlagAreSeen()
        {
            // Command 1 already has a result, so it is not pending; commands 2 (code 100) and 3
            // (code 106) are pending and must come out in Id order.
            var path = CreateLsmDatabase(@"INSERT INTO VNServerCommands (Id, Code, Result) VALUES (1, 101, 10);
                INSERT INTO VNServerCommands (Id, Code) VALUES (2, 100); INSERT INTO VNServerCommands (Id, Code) VALUES (3, 106);");
            var connector = new LockSysMgrConnector(path, true, -1);

            var first = connector.GetNextVNServerCommand();
            Assert.Equal(2, first.Id);
            Assert.Equal(VNServerCommandCode.Reset, first.Code);
            Assert.False(connector.IsCurrentCommandAborted);
            // The abort is set through a separate connection after the command was fetched, so the
            // true that follows shows the flag is re-read from the row, not kept from the fetch.
            Execute(path, "UPDATE VNServerCommands SET Aborted = 1 WHERE Id = 2");
            Assert.True(connector.IsCurrentCommandAborted);
            // AbortedByUser is stored as 12 in the Result column.
            connector.SetVNServerCommandResult(VNServerCommandResult.AbortedByUser);
            Assert.Equal(12L, Execute(path, "SELECT Result FROM VNServerCommands WHERE Id = 2"));

            // ExportPending is left without a result: it must not come back.
            Assert.Equal(VNServerCommandCode.ExportPending, connector.GetNextVNServerCommand().Code);
            // Command 3 was handed out without a result being set, and this call still returns
            // null instead of repeating it; the connector then has no current command, so the
            // abort flag reads false.
            Assert.Null(connector.GetNextVNServerCommand());
            Assert.Null(connector.CurrentCommand);
            Assert.False(connector.IsCurrentCommandAborted);
        }

        [Fact]
        public void FeedbackLogSink_WritesUserMessagesIntoTheCurrentCommandsLog_AndNothingWithoutACommand()
        {
            var path = CreateLsmDatabase("INSERT INTO VNServerCommands (Id, Code) VALUES (7, 105);");
            var connector = new LockSysMgrConnector(path, false, 5);
            var logger = new Logger(new Dictionary<SinkType, ILogSink> { { SinkType.User, new LsmFeedbackLogSink(connector) } });

            // No command has been fetched yet, so the sink has no command to attach this to and no
            // row may result.
            logger.GetLogger().Write(KnownMessageType.Error, "before any command");
            connector.GetNextVNServerCommand();
            // The format's placeholders take 1001 and the exception's message, giving "Gateway
            // 1001: Timeout". Command 7, message id 42 and nesting level 2 are the other columns
            // checked below.
            logger.GetLogger().Write(new LogMessage(42, KnownMessageType.ActionProgress, "Gateway {0}: {1}", 2, "phi", "error"), 1001, new TimeoutException("Timeout"));
            // This trace message must not reach the command log either; the count of one row shows
            // that both it and the early error were dropped.
            logger.GetLogger().Write(MessageType.TraceError, "trace only");

            Assert.Equal(1L, Execute(path, "SELECT COUNT(*) FROM VNServerCommandLog"));
            Assert.Equal("7|42|5|2|Gateway 1001: Timeout",
                Execute(path, "SELECT CommandId || '|' || MessageId || '|' || MessageTypeCode || '|' || NestingLevel || '|' || Text FROM VNServerCommandLog"));

            // Standalone mode: no database at all, no current command.
            var standalone = new LockSysMgrConnector(null, true, -1);
            // With no database and no current command, writing a log message must not throw.
            standalone.WriteCommandLogMessage(1, 1, "text {0}", 0, new string[0], 1);
            Assert.False(standalone.IsCurrentCommandAborted);
        }

        [Fact]
        public void GetDeviceData_ThrowsInvalidOperationExceptionWhereLsmHoldsNone()
        {
            var connector = new LockSysMgrConnector(CreateLsmDatabase(""), false, -1);
            var data = new LockingSystemDeviceData { Version = 3, ProgMem = 4, Data = new byte[] { 0xAB, 0x01 } };

            // Nothing is stored yet for device 2001, so the read throws instead of returning null.
            Assert.Throws<InvalidOperationException>(() => connector.GetDeviceData(2001, 0, DeviceType.Lock, 0));
            connector.SetDeviceData(2001, 0, DeviceType.Lock, 0, data);
            // Reading back after the write must give a value equal to the one stored.
            Assert.Equal(data, connector.GetDeviceData(2001, 0, DeviceType.Lock, 0));
        }

        [Fact]
        public void GetDevices_ChangedOnlyReturnsMarkedDevicesOnceAndClearsTheMark()
        {
            // The first device row leaves Changed at the schema default and the second sets it to
            // 0. Only the first comes back as changed, so a row with the default counts as marked.
            var path = CreateLsmDatabase(@"INSERT INTO LockingSystems (Id) VALUES (1);
                INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 6, 1001);
                INSERT INTO Devices (LockingSystemId, Id, Type, Phi, Changed) VALUES (1, 1, 1, 2001, 0);");
            var connector = new LockSysMgrConnector(path, false, -1);
            var lockingSystem = connector.GetLockingSystems().Single();

            // Type 6 is the gateway type, as IsGateway confirms.
            var changed = connector.GetDevices(lockingSystem, true).Single();
            Assert.Equal(1001, changed.Phi);
            Assert.True(changed.IsGateway);
            // The previous changed-only query cleared the mark, so a second one finds nothing.
            Assert.Empty(connector.GetDevices(lockingSystem, true));
            // The unfiltered query still returns both devices; they are sorted here because their
            // order is not part of the check.
            Assert.Equal(new[] { 1001, 2001 }, connector.GetDevices(lockingSystem, false).Select(d => d.Phi).OrderBy(p => p));
        }
    }
}
