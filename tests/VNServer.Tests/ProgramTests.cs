/*
 * Builds a runnable copy of the compiled program for each test and drives it as a child process.
 * It runs either standalone, with commands piped to standard input, or in service mode against an
 * SQLite LSM database. In service mode it talks to a Python CN server script on a free port, or to
 * a WNStack library compiled from C with gcc. Each test edits the shipped App.config by string
 * replacement before starting, then checks exit codes, console output, the text log and rows in
 * the LSM and cache databases. Child bounds every wait so a hung program fails the test rather
 * than blocking it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VNServer.Tests
{
    /// <summary>
    /// The built program run as a child process, in a temporary copy of its folder with its own config file,
    /// against a temporary work folder holding the device, cache and LSM stand-in databases.
    /// </summary>
    [Collection("Program")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Takes the folder name two levels above the test binaries: for .../bin/Debug/net10.0/ the
        /// trailing separator is trimmed, GetDirectoryName gives .../bin/Debug and GetFileName
        /// gives Debug. The program is then copied from the build of that same configuration.
        /// </summary>
        private static readonly string BuildConfiguration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));

        // Locking system 1 with gateway 1001, lock 1 (phi 2001), transponder 1 (phi 3001) and an export job setting the transponder in the lock.
        private const string Rows = "INSERT INTO LockingSystems (Id) VALUES (1);" +
            "INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 6, 1001), (1, 1, 1, 2001), (1, 1, 2, 3001);" +
            "INSERT INTO ExportJobs (Id, LockingSystemId, GatewayPhi) VALUES (1, 1, 1001);" +
            "INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId) VALUES (1, 1, 1, 1);";

        /// <summary>
        /// _app holds the copied program and its config file; _work holds the databases, logs and
        /// driver the program is pointed at.
        /// </summary>
        private readonly string _app = Directory.CreateDirectory(TestFiles.TempPath("")).FullName;
        private readonly string _work = Directory.CreateDirectory(TestFiles.TempPath("")).FullName;
        /// <summary>
        /// Extra environment variables for program runs; only BuildWNStack fills it.
        /// </summary>
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string>();

        public ProgramTests()
        {
            var bin = TestFiles.InRoot("src", "BraraTo.VNServer.Application", "bin", BuildConfiguration, "net10.0");
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(_app, Path.GetFileName(file)));
            // Directory.GetFiles is not recursive, so the runtimes subfolder is linked instead of
            // being copied with the files above.
            Directory.CreateSymbolicLink(Path.Combine(_app, "runtimes"), Path.Combine(bin, "runtimes"));
            Configure();
            TestFiles.CreateDatabase(W("Devices.svd"), "stubs/Devices.sql");
            // AXWDrv.dll is copied into the work folder, next to the device database.
            File.Copy(TestFiles.InRoot("src", "BraraTo.DeviceStack", "bin", BuildConfiguration, "net10.0", "AXWDrv.dll"), W("AXWDrv.dll"));
            // The blank cache is created as VNSrv.001, while runs use VNSrv.svd; the standalone
            // test shows the program copying it over when VNSrv.svd is missing.
            TestFiles.CreateDatabase(W("VNSrv.001"), "src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql");
        }

        public void Dispose()
        {
            Directory.Delete(_app, true);
            Directory.Delete(_work, true);
        }

        private string W(string name)
        {
            return Path.Combine(_work, name);
        }

        /// <summary>
        /// Writes the program's config file: the shipped one with the given (old, new) string pairs replaced.
        /// </summary>
        private void Configure(params string[] replacements)
        {
            var text = File.ReadAllText(TestFiles.InRoot("src", "BraraTo.VNServer.Application", "App.config"));
            // Pairs are taken two at a time. Each old string must occur in the shipped file, so a
            // shipped config that no longer has the expected text fails here instead of leaving
            // the setting unchanged. An odd count throws on the last pair.
            for (var i = 0; i < replacements.Length; i += 2)
            {
                Assert.Contains(replacements[i], text);
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            // Written under the name .NET configuration reads beside svvnsrv.dll; called with no
            // pairs, it writes the shipped settings unchanged.
            File.WriteAllText(Path.Combine(_app, "svvnsrv.dll.config"), text);
        }

        private void BuildWNStack()
        {
            // A non-zero gcc exit fails the test. WNSTACK_LOG then goes into the program's
            // environment, so the library logs to wnstack.log in the work folder, which the
            // Wavenet tests read.
            using (var gcc = new Child("gcc", "", null, "-shared", "-fPIC", "-o", Path.Combine(_app, "WNStack.dll"), TestFiles.InRoot("stubs", "WNStack", "WNStack.c")))
                gcc.ExitWith(0);
            _environment["WNSTACK_LOG"] = W("wnstack.log");
        }

        /// <summary>
        /// Starts the program: standalone (-iam) for port 0, otherwise in service mode against the LSM database lsm.db.
        /// </summary>
        private Child Start(short port, string input = "", string logFile = "VNSrv.log")
        {
            // Every run points the log, device database and cache database into the work folder.
            var args = new List<string> { Path.Combine(_app, "svvnsrv.dll"), "-fo", W(logFile), "-dbn", W("Devices.svd"), "-dbnvn", W("VNSrv.svd") };
            // Mode arguments go right after the dll path: -iam alone for port 0, otherwise the
            // port and the LSM database. For port 40000 this gives svvnsrv.dll -cnp 40000 -dbifn
            // <work>/lsm.db -fo ...
            args.InsertRange(1, port == 0 ? new[] { "-iam" } : new[] { "-cnp", port.ToString(), "-dbifn", W("lsm.db") });
            return new Child("dotnet", input, _environment, args.ToArray());
        }

        private Child StartCNServer(short port, string records = null)
        {
            // The script takes the port and, when records are given, the path of a file holding
            // them.
            var args = new List<string> { TestFiles.InRoot("stubs", "cnserver", "cnserver.py"), port.ToString() };
            if (records != null)
            {
                File.WriteAllText(W("records.txt"), records);
                args.Add(W("records.txt"));
            }
            return new Child("python3", "", null, args.ToArray());
        }

        /// <summary>
        /// Runs the program in service mode on the given LSM rows; over the text protocol, with the CN server stand-in.
        /// </summary>
        private string RunService(string rows, bool withCNServer = true)
        {
            TestFiles.CreateDatabase(W("lsm.db"), "stubs/lsm/lsm.sql", rows);
            var port = TestFiles.FreePort();
            // The program starts before the CN server script and must exit with 0 on its own
            // within the timeout. Without the script cnServer stays null, which using allows, and
            // disposal kills whichever process still runs.
            using (var program = Start(port))
            using (var cnServer = withCNServer ? StartCNServer(port) : null)
            {
                program.ExitWith(0);
                return program.Output;
            }
        }

        private string Lsm(string sql)
        {
            // A NULL result, such as group_concat over no values, becomes an empty string here.
            return Convert.ToString(TestFiles.Execute(W("lsm.db"), sql));
        }

        private string Cache(string sql)
        {
            return Convert.ToString(TestFiles.Execute(W("VNSrv.svd"), sql));
        }

        [Fact]
        public void WithoutRequiredParameters_PrintsStartupInformationAndUsage_AndFails()
        {
            // Only a log file is given, so the required parameters are missing.
            using (var program = new Child("dotnet", "", null, Path.Combine(_app, "svvnsrv.dll"), "-fo", W("VNSrv.log")))
            {
                Assert.NotEqual(0, program.Exit());
                Assert.Contains("Virtual Network Server Version", program.Output);
                // Child joins collected lines with \n whatever the platform, so the usage text is
                // matched with \n.
                Assert.Contains("usage is:\nsvvnsrv [-iam] [-fo <logfile>] [-cnp <port>]", program.Output);
                Assert.Contains("Parameters missing", program.Output);
            }
        }

        [Fact]
        public void Standalone_DeploysTheBlankCache_ThenOnACacheFilledByAServiceRun_ResetsAndExportsThroughTheDummyConnector()
        {
            // Where the program's folder takes no assembly load log, it is written in the working directory.
            File.Delete(Path.Combine(_app, "svvnlog_resolve.txt"));
            Directory.CreateDirectory(Path.Combine(_app, "svvnlog_resolve.txt"));
            var resolveLog = Path.GetFullPath("svvnlog_resolve.txt");
            File.Delete(resolveLog);
            // Input q ends the standalone prompt loop at the first prompt.
            using (var program = Start(0, "q\n"))
            {
                program.ExitWith(0);
                Assert.Contains("Copy new cache database", program.Output);
                Assert.Contains("Available commands:", program.Output);
                Assert.True(File.Exists(W("VNSrv.svd")));
            }

            // A service run with Reset and export commands fills the cache, so the following
            // standalone run has data to reset and export.
            RunService(Rows + "INSERT INTO VNServerCommands (Code) VALUES (100), (101);");

            // r, e and i answer the first three prompts and q the fourth, so exactly four prompts
            // must appear.
            using (var program = Start(0, "r\ne\ni\nq\n"))
            {
                program.ExitWith(0);
                var output = program.Output;
                Assert.DoesNotContain("Copy new cache database", output);
                Assert.Contains("Getting cache database version. Current=\"4.06\", Expected=\"4.06\"", output);
                // Between the second prompt (answered e) and the third: the credential data (transponder phi 3001 = 00000BB9) sent.
                var prompts = Regex.Matches(output, "Enter command: ").Select(match => match.Index).ToArray();
                Assert.Equal(4, prompts.Length);
                var transmission = Regex.Match(output, @"\*\*\* Transmission for gateway phi=1001, payload=\w*00000BB9");
                // The whole output is the failure message, so a mismatch shows what ran.
                Assert.True(transmission.Success && transmission.Index > prompts[1] && transmission.Index < prompts[2], output);
            }
            Assert.Contains("Loading Virtual Network Server", File.ReadAllText(resolveLog));
            File.Delete(resolveLog);
        }

        [Fact]
        public void Service_ProcessesEveryPendingCommand_WithFeedbackLogAndUpstreamMessages_AndRefusesASecondInstance()
        {
            TestFiles.CreateDatabase(W("lsm.db"), "stubs/lsm/lsm.sql", "stubs/lsm/example.sql");
            var port = TestFiles.FreePort();
            using (var program = Start(port))
            {
                // Waiting for this line lets the first instance finish its start before the second
                // is started. The second gets its own port and log, so only the instance check can
                // stop it, with exit code 55.
                program.WaitFor("Establishing CN server connection...");
                using (var second = Start(TestFiles.FreePort(), logFile: "second.log"))
                {
                    second.ExitWith(55);
                    Assert.Contains("Another VN server instance is already running.", second.Output);
                }

                // Upstream: the acknowledge of credential 1's message 1 (portion 1) and lock 1's basic state with battery warning.
                using (var cnServer = StartCNServer(port, "1001 0 00010001060101\n1001 1 000000011A3412\n"))
                {
                    // The script starts only after the second instance was refused; the first
                    // program then connects, processes every pending command and exits 0, and the
                    // script must also exit 0.
                    program.ExitWith(0);
                    cnServer.ExitWith(0);
                    // The script's output shows a write addressed to gateway 1001.
                    Assert.Contains("WRITE 1001 ", cnServer.Output);
                }
            }

            // group_concat in Id order: all four commands ended with result 10.
            Assert.Equal("10,10,10,10", Lsm("SELECT group_concat(Result) FROM (SELECT Result FROM VNServerCommands ORDER BY Id)"));
            // Every command received at least one feedback log row.
            Assert.Equal("4", Lsm("SELECT COUNT(DISTINCT CommandId) FROM VNServerCommandLog"));
            Assert.Equal("1", Lsm("SELECT COUNT(*) FROM VNServerCommandLog WHERE CommandId = 4 AND MessageId = 19"));
            Assert.NotEqual("0", Lsm("SELECT COUNT(*) FROM VNServerCommandLog WHERE CommandId = 2 AND MessageId = 18"));
            Assert.Equal("2", Lsm("SELECT State FROM ExportJobItems WHERE Id = 1"));
            // The battery warning from the second upstream record reached LSM for lock 1.
            Assert.Equal("1", Lsm("SELECT BatteryWarning FROM LockBatteryWarnings WHERE LockingSystemId = 1 AND LockId = 1"));
            Assert.Contains("VN server command GetVersion (ID 4) processed.", File.ReadAllText(W("VNSrv.log")));
        }

        [Fact]
        public void Service_WhenTheCNServerNeverConnects_ExitsWithCode54()
        {
            TestFiles.CreateDatabase(W("lsm.db"), "stubs/lsm/lsm.sql", "stubs/lsm/example.sql");
            // No script listens on this port, so connecting fails with exit code 54 before any
            // command is processed.
            using (var program = Start(TestFiles.FreePort()))
            {
                program.ExitWith(54);
                Assert.Contains("Establishing CN server connection failed.", program.Output);
            }
            // No command got a result, so group_concat gives NULL, read as an empty string.
            Assert.Equal("", Lsm("SELECT group_concat(Result) FROM VNServerCommands"));
        }

        [Fact]
        public void CacheOfAnotherVersion_IsConvertedAtStart_KeepingItsLogRowsAndABackup()
        {
            // The cache has the current schema but is marked 4.05 and holds one log row, so
            // start-up must convert it.
            TestFiles.CreateDatabase(W("VNSrv.svd"), "src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql", "UPDATE Admin SET PVal = '4.05' WHERE PName = 'DBVersion';" +
                "INSERT INTO x_VN_TD_Messages_Log (GatewayPhi, RawData) VALUES (1001, '1A3412');");
            using (var program = Start(0, "q\n"))
                program.ExitWith(0);

            // The file as it was before conversion is kept as VNSrv.svd.bak with its old version.
            Assert.Equal("4.05", Convert.ToString(TestFiles.Execute(W("VNSrv.svd.bak"), "SELECT PVal FROM Admin WHERE PName = 'DBVersion'")));
            Assert.Equal("4.06", Cache("SELECT PVal FROM Admin WHERE PName = 'DBVersion'"));
            // The log row survives the conversion unchanged.
            Assert.Equal("1001 1A3412", Cache("SELECT GatewayPhi || ' ' || RawData FROM x_VN_TD_Messages_Log"));
        }

        [Fact]
        public void Wavenet_ServiceRunWritesThroughTheWNStackLibrary()
        {
            // The replacement fails the test unless the shipped file has exactly this false
            // setting.
            Configure("useWavenetForCommNodeServer=\"false\"", "useWavenetForCommNodeServer=\"true\"");
            BuildWNStack();

            // No CN server script here: writes go through WNStack.dll, which logs them to
            // wnstack.log.
            var output = RunService(Rows + "INSERT INTO VNServerCommands (Code) VALUES (100), (101);", false);

            Assert.Contains("Interacting with communication node server via WaveNet API.", output);
            // Multiline lets ^ match at any line start; one line must start with gateway 1001 and
            // carry the transponder's 00000BB9.
            Assert.Matches(new Regex(@"^1001 \w*00000BB9", RegexOptions.Multiline), File.ReadAllText(W("wnstack.log")));
        }

        [Fact]
        public void ParallelTransmissions_RunGatewaysAtOnceOverWavenet_ButNeverTwoOfOneCollisionGroup()
        {
            // Over the text protocol calls to the CN server must not overlap, so the gateways go one after the other.
            Configure("maxNumberOfParallelTransmissions=\"0\"", "maxNumberOfParallelTransmissions=\"4\"",
                "<!-- <add phiList=\"1001,1002\" /> -->", "<add phiList=\"1001,1003\" /><add phiList=\"1002,1004\" />");
            // First run: four parallel transmissions and two collision groups, over the text
            // protocol. The log must still report synchronous transmissions and no asynchronous
            // task, and both commands must succeed.
            RunService(Rows + "INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 2, 6, 1002);" +
                "INSERT INTO ExportJobs (Id, LockingSystemId, GatewayPhi) VALUES (2, 1, 1002);" +
                "INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId) VALUES (2, 2, 1, 1);" +
                "INSERT INTO VNServerCommands (Code) VALUES (100), (101);");
            var textLog = File.ReadAllText(W("VNSrv.log"));
            Assert.Contains("Using synchronous transmissions.", textLog);
            Assert.DoesNotContain("asynchronous task", textLog);
            Assert.Equal("10,10", Lsm("SELECT group_concat(Result) FROM VNServerCommands"));
            // Removed so the second run starts on a new LSM database and a log holding only its
            // own lines.
            File.Delete(W("lsm.db"));
            File.Delete(W("VNSrv.log"));

            // Second run: Wavenet, at most two at once, groups {1001, 1002} and {1003, 1004}; 1005
            // and 1006 are in no group.
            Configure("useWavenetForCommNodeServer=\"false\"", "useWavenetForCommNodeServer=\"true\"",
                "maxNumberOfParallelTransmissions=\"0\"", "maxNumberOfParallelTransmissions=\"2\"",
                "<!-- <add phiList=\"1001,1002\" /> -->", "<add phiList=\"1001,1002\" /><add phiList=\"1003,1004\" />");
            BuildWNStack();

            // Six gateways with Reset then synchronize, so each gateway gets a task.
            RunService("INSERT INTO VNServerCommands (Code) VALUES (100), (102); INSERT INTO LockingSystems (Id) VALUES (1);" +
                "INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 1, 6, 1001), (1, 2, 6, 1002), (1, 3, 6, 1003), (1, 4, 6, 1004), (1, 5, 6, 1005), (1, 6, 6, 1006);", false);

            // Replays the log in order: a "Starting asynchronous task" line adds the gateway to
            // running, an "Asynchronous task" line removes it.
            var running = new List<int>();
            var started = new HashSet<int>();
            var mostAtOnce = 0;
            var outsideGroupsAtOnce = false;
            foreach (Match match in Regex.Matches(File.ReadAllText(W("VNSrv.log")), @"(Starting a|A)synchronous task for gateway (\d+)"))
            {
                var phi = int.Parse(match.Groups[2].Value);
                if (match.Groups[1].Value == "A")
                {
                    running.Remove(phi);
                    continue;
                }
                // For phis below 1005 the group is (phi - 1001) / 2 in integer division: 1001 and
                // 1002 give 0, 1003 and 1004 give 1. An ungrouped phi such as 1005 gives 2, which
                // matches no grouped phi.
                Assert.DoesNotContain(running, other => phi < 1005 && (other - 1001) / 2 == (phi - 1001) / 2);
                // Records whether the two ungrouped gateways ever ran at the same time.
                outsideGroupsAtOnce |= phi > 1004 && running.Any(other => other > 1004);
                running.Add(phi);
                started.Add(phi);
                mostAtOnce = Math.Max(mostAtOnce, running.Count);
            }
            Assert.Equal(new[] { 1001, 1002, 1003, 1004, 1005, 1006 }, started.OrderBy(phi => phi));
            // The configured limit of two must be both kept and reached.
            Assert.Equal(2, mostAtOnce);
            Assert.True(outsideGroupsAtOnce);
        }

        [Fact]
        public void GatewayLockFilter_KeepsASetItemForALockOutsideTheAllowedList_FromTheGateway()
        {
            // Only lock 1 is allowed for gateway 1001.
            Configure("<!-- <add gatewayPhiList=\"1001\" allowedLockIdList=\"1,2,3\" /> -->", "<add gatewayPhiList=\"1001\" allowedLockIdList=\"1\" />");

            // Adds lock 2 and an item for it in the same job; after the run the cache's
            // ExportJobItems must hold lock 1 only.
            var output = RunService(Rows + "INSERT INTO Devices (LockingSystemId, Id, Type, Phi) VALUES (1, 2, 1, 2002);" +
                "INSERT INTO ExportJobItems (Id, ExportJobId, LockId, CredentialId) VALUES (2, 1, 2, 1);" +
                "INSERT INTO VNServerCommands (Code) VALUES (100), (101);");

            Assert.Contains("1 gateway lock filters configured.", output);
            Assert.Equal("1", Cache("SELECT group_concat(LockId) FROM ExportJobItems"));
        }

        [Fact]
        public void Profiling_TimesProxiedCallsIntoTheResultsFile()
        {
            // Even a standalone run that quits at once reads the cache's database version, so that
            // call must appear in the profile with milliseconds to three decimals.
            Configure("key=\"profilerResultsFile\" value=\"\"", "key=\"profilerResultsFile\" value=\"profile.txt\"");

            using (var program = Start(0, "q\n"))
                program.ExitWith(0);

            Assert.Matches(@"\t *ICacheConnector\.GetDatabaseVersion\t\d+\.\d{3} ms", File.ReadAllText(W("profile.txt")));
        }

        [Fact]
        public void CompactCacheDatabaseVersion_CompactsTheCacheAtExit()
        {
            Configure("compactCacheDatabaseVersion=\"0\"", "compactCacheDatabaseVersion=\"1\"");
            // A recursive CTE inserts 5000 rows of 400 hex characters (200 random bytes each),
            // then all are deleted. The file keeps free pages, which the freelist check confirms
            // before the run.
            TestFiles.CreateDatabase(W("VNSrv.svd"), "src/BraraTo.VNServer.VNCacheConnector/VNSrv.sql",
                "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5000)" +
                " INSERT INTO x_VN_Buffer_Log (GatewayPhi, UpdateData) SELECT i, hex(randomblob(200)) FROM n;",
                "DELETE FROM x_VN_Buffer_Log;");
            Assert.NotEqual("0", Cache("PRAGMA freelist_count"));

            using (var program = Start(0, "q\n"))
                program.ExitWith(0);

            // A freelist of 0 shows the file was compacted when the program exited.
            Assert.Equal("0", Cache("PRAGMA freelist_count"));
        }

        /// <summary>
        /// A child process with redirected input and output, every wait bounded.
        /// </summary>
        private sealed class Child : IDisposable
        {
            /// <summary>
            /// One limit shared by Exit and WaitFor.
            /// </summary>
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);
            private readonly StringBuilder _output = new StringBuilder();
            private readonly Process _process;

            public Child(string fileName, string input, IDictionary<string, string> environment, params string[] args)
            {
                var info = new ProcessStartInfo(fileName)
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                };
                foreach (var arg in args)
                    info.ArgumentList.Add(arg);
                foreach (var variable in environment ?? new Dictionary<string, string>())
                    info.Environment[variable.Key] = variable.Value;
                // Input is written and the stream closed right after start, so a program reading
                // commands sees end of input after the given lines.
                _process = Process.Start(info);
                // Both streams feed one buffer, so Output interleaves standard output and error in
                // arrival order.
                _process.OutputDataReceived += Collect;
                _process.ErrorDataReceived += Collect;
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                _process.StandardInput.Write(input);
                _process.StandardInput.Close();
            }

            public string Output
            {
                // Locked because the output callbacks run on other threads while the test reads
                // Output.
                get { lock (_output) return _output.ToString(); }
            }

            private void Collect(object sender, DataReceivedEventArgs e)
            {
                // Null Data marks the end of a stream and is not appended.
                if (e.Data != null)
                    lock (_output) _output.Append(e.Data).Append('\n');
            }

            public void WaitFor(string text)
            {
                var watch = Stopwatch.StartNew();
                // Polls every 20 ms, failing with the output so far if the process exits or 90
                // seconds pass before the text appears.
                while (!Output.Contains(text))
                {
                    Assert.True(!_process.HasExited && watch.Elapsed < Timeout, "No \"" + text + "\" in:\n" + Output);
                    Thread.Sleep(20);
                }
            }

            public int Exit()
            {
                // On timeout the process and its descendants are killed and the test fails with
                // the output so far.
                if (!_process.WaitForExit((int)Timeout.TotalMilliseconds))
                {
                    _process.Kill(true);
                    Assert.Fail("Timed out:\n" + Output);
                }
                // The parameterless WaitForExit also waits for the redirected output to be read to
                // its end, so Output is complete when the exit code is returned.
                _process.WaitForExit();
                return _process.ExitCode;
            }

            public void ExitWith(int exitCode)
            {
                var actual = Exit();
                Assert.True(actual == exitCode, "Exit code " + actual + " instead of " + exitCode + ":\n" + Output);
            }

            public void Dispose()
            {
                // A child still running here, such as the CN server script after a failed
                // assertion, is killed with its descendants, waiting at most 10 seconds.
                if (!_process.HasExited)
                {
                    _process.Kill(true);
                    _process.WaitForExit(10000);
                }
                _process.Dispose();
            }
        }
    }
}
