/*
 * Checks the logging and configuration utilities: a Logger that hands each message to sinks keyed
 * by SinkType, each sink filtering by its own TraceLevel, a FileLogSink that moves its file to a
 * ".bak" copy once it passes a size threshold, and a FileConfiguration read from the test
 * assembly's config file, which TestConfig's module initializer points the configuration system
 * at.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BraraTo.VNServer.Utilities.Configuration;
using BraraTo.VNServer.Utilities.Logging;
using Xunit;
using TraceLevel = BraraTo.VNServer.Utilities.Logging.TraceLevel;

namespace VNServer.Tests
{
    public class UtilitiesTests
    {
        /// <summary>
        /// Stores each line as LogSinkBase's FormatMessageString renders it, so assertions see
        /// formatted text rather than raw arguments.
        /// </summary>
        private class RecordingSink : LogSinkBase
        {
            public readonly List<string> Lines = new List<string>();
            public RecordingSink(TraceLevel level) : base(level) { }
            protected override void OnWrite(LogMessage message, object[] args, string contextDescription, StackTrace trace)
            {
                Lines.Add(FormatMessageString(message, args, contextDescription, trace));
            }
        }

        [Fact]
        public void Logger_FiltersByEachSinksLevel_AndRoutesUserMessagesAlsoToTheLsmSink()
        {
            var console = new RecordingSink(TraceLevel.Important);
            var file = new RecordingSink(TraceLevel.Detailed);
            var lsm = new RecordingSink(TraceLevel.All);
            var logger = new Logger(new Dictionary<SinkType, ILogSink>
                { { SinkType.Console, console }, { SinkType.Persistent, file }, { SinkType.User, lsm } });

            // A detailed trace should reach only the Detailed and All sinks, while the action
            // start below reaches all three.
            logger.GetLogger("ctx").Write(MessageType.TraceDetailed, "detail {0}", 1);
            logger.DefaultContextLogger.Write(KnownMessageType.ActionStart, "start");

            // Only the last word is compared because the formatted line carries a prefix before
            // the message text.
            Assert.Equal(new[] { "start" }, console.Lines.Select(l => l.Split(' ').Last()));
            Assert.Equal(2, file.Lines.Count);
            // The context name appears in brackets before the text, with the argument substituted.
            Assert.Contains("[ctx] detail 1", file.Lines[0]);
            Assert.Equal(new[] { "start" }, lsm.Lines.Select(l => l.Split(' ').Last()));
            Assert.Equal(3, KnownMessageType.ActionStart.GetCode());
        }

        [Fact]
        public void FileLogSink_MovesTheFileAsideOncePastItsSizeThreshold()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            // A threshold of 100 is passed after about three of the lines below.
            var logger = new Logger(new Dictionary<SinkType, ILogSink> { { SinkType.Persistent, new FileLogSink(path, TraceLevel.All, 100) } });

            for (var i = 0; i < 4; i++) logger.GetLogger().Write(MessageType.TraceError, "line number {0} of the test", i);

            Assert.True(File.Exists(path + ".bak"));
            Assert.Contains("line number 1", File.ReadAllText(path + ".bak"));
            Assert.DoesNotContain("line number 1", File.ReadAllText(path));
            Assert.Contains("line number 3", File.ReadAllText(path));
        }

        [Fact]
        public void FileConfiguration_ReadsTheConfigFile()
        {
            var configuration = new FileConfiguration();

            Assert.Equal(TraceLevel.Verbose, configuration.LoggerSettings.TraceLevel);
            Assert.Equal(30, configuration.LsmCommandTimeout);
            Assert.Equal(ConfigurationConstants.MaxNumberOfParallelTransmissions, configuration.MaxNumberOfParallelTransmissions);
            // Collision groups and the first gateway lock filter come back in the order the config
            // file gives them.
            Assert.Equal(new[] { new[] { 101, 102 }, new[] { 103, 104 } }, configuration.CollisionGroups.Select(g => g.ToArray()));
            var filter = configuration.GatewayLockFilters.First();
            Assert.Equal(new[] { 101, 103 }, filter.Key);
            Assert.Equal(new[] { 1, 2 }, filter.Value);
        }
    }
}
