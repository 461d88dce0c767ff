/*
 * Starts the virtual network server process. It parses command-line switches, validates them, and
 * hooks assembly resolution so the device stack DLL is loaded from the device database's folder.
 * Run then upgrades the cache database if its version differs, initializes the device stack,
 * object factory and infrastructure, and connects the databases. In standalone mode it then runs
 * an interactive console loop; otherwise it takes a named mutex, waits for the CN server
 * connection and hands control to the command processor. A VNServerError value is advanced at each
 * stage, so the exit code names the stage that failed, and the finally block disposes the
 * connector and may compact the cache database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BraraTo.DeviceStack;
using BraraTo.VNServer.ApplicationIntegration.Initialization;
using BraraTo.VNServer.CNServerConnector.Connector;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Configuration;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.Application
{
    /// <summary>
    /// Holds only static members. The static fields set in PrepareAssemblyResolving are read later
    /// by the AssemblyResolve handler, so that method must run before anything triggers resolution
    /// of the device stack assembly.
    /// </summary>
    public class Application
    {
        #region Constants
        /// <summary>
        ///     Current cache database version.
        ///     Must be set when the cache database structure is modified.
        /// </summary>
        private const string ExpectedCacheDatabaseVersion = "4.06";

        /// <summary>
        ///     VN Server file names.
        /// </summary>
        private const string AssemblyLoadLogFileName = "svvnlog_resolve.txt";

        /// <summary>
        ///     SVSTACK file names.
        /// </summary>
        private const string SVStackAssemblyName = "SVStack";
        /// <summary>
        /// Looked up in the device database's folder, not the program folder; with the default
        /// device path .\Devices.svd the DLL is expected at .\AXWDrv.dll.
        /// </summary>
        private const string SVStackFileName = "AXWDrv.dll";
        #endregion

        #region Variables
        // Assembly resolving.
        private static string _assemblyLoadLogFilePath;
        /// <summary>
        /// Both paths are computed once in PrepareAssemblyResolving and then read by
        /// ResolveAssembly and WriteAssemblyLoadMessage on every resolve event.
        /// </summary>
        private static string _svStackPath;
        #endregion

        #region Properties
        ///     Returns the default logger from infrastructure.
        private static IContextLogger DefaultLogger
        {
            get
            {
                // Read on each access, so messages written before InitializeInfrastructure go to
                // the infrastructure's existing logger and later ones go to the logger from
                // ObjectFactory.
                return Infrastructure.Logger.DefaultContextLogger;
            }
        }
        #endregion

        #region Methods
        public static int Main(string[] args)
        {
            var argumentValues = ReadArguments(args);
            // Standalone mode skips validation. Because ReadArguments pre-fills the log, device
            // and cache paths, a normal start fails here only when -cnp is absent or 0, -dbifn is
            // absent, or a path switch is given an empty string.
            if ((!argumentValues.IsRunningStandalone)
                && ((argumentValues.CNServerPort == 0) || string.IsNullOrEmpty(argumentValues.LogfilePath) ||
                    string.IsNullOrEmpty(argumentValues.LsmDatabasePath) || string.IsNullOrEmpty(argumentValues.DeviceDatabasePath)
                    || string.IsNullOrEmpty(argumentValues.VNServerCacheDatabasePath)))
            {
                WriteStartupInformation();
                WriteUsageInformation();
                // Thrown out of Main, so the process ends with an unhandled exception instead of a
                // VNServerError code.
                throw new ApplicationException("Parameters missing");
            }

            // Must happen before Run is called: Run is only JIT-compiled on its first call, and
            // compiling it needs the SVStack assembly, which the handler registered here locates.
            PrepareAssemblyResolving(argumentValues);

            // Run's result, a VNServerError cast to int, becomes the process exit code.
            return Run(argumentValues);
        }

        /// <summary>
        ///     Prepare logging of assembly loading.
        /// </summary>
        private static void PrepareAssemblyResolving(ArgumentValues argumentValues)
        {
            // Log assembly resloving.
            try
            {
                // Creates or empties the resolve log next to the executable; if the install folder
                // cannot be written, the catch falls back to a relative file name in the working
                // directory.
                var executingAssembly = Assembly.GetExecutingAssembly();
                _assemblyLoadLogFilePath = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), AssemblyLoadLogFileName);
                File.WriteAllText(_assemblyLoadLogFilePath, string.Empty);
            }
            catch
            {
                // No write in install path, use working directory (also needed for debugging).
                _assemblyLoadLogFilePath = AssemblyLoadLogFileName;
            }

            // Compose SVStack path.
            try
            {
                // Path.GetDirectoryName throws on invalid characters and returns null for a root
                // or null path, which makes Path.Combine throw; either way the catch falls back to
                // the bare file name, resolved against the working directory.
                _svStackPath = Path.Combine(Path.GetDirectoryName(argumentValues.DeviceDatabasePath), SVStackFileName);
            }
            catch
            {
                _svStackPath = SVStackFileName;
            }

            // Written with append false, so each start overwrites the previous resolve log; later
            // messages append to it.
            WriteAssemblyLoadMessage(_assemblyLoadLogFilePath, false, "{0}: Loading Virtual Network Server", DateTime.Now);
            // The handler is only called for assemblies the runtime failed to find through normal
            // probing.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        ///     Resolve missing assemblies.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            // This is a substring match on the full display name, so any request whose name
            // contains SVStack is redirected to the precomputed DLL path.
            if (args.Name.Contains(SVStackAssemblyName))
            {
                WriteAssemblyLoadMessage(_assemblyLoadLogFilePath, true, "Loading SVStack from {0}...", _svStackPath);
                try
                {
                    // On failure the exception is swallowed after logging, and null is returned.
                    assembly = Assembly.LoadFrom(_svStackPath);
                }
                catch (Exception)
                {
                    WriteAssemblyLoadMessage(_assemblyLoadLogFilePath, true, "Could not load SVStack from {0}", _svStackPath);
                }
            }
            else
            {
                WriteAssemblyLoadMessage(_assemblyLoadLogFilePath, true, "Assembly missing: {0}", args.Name);
            }

            // Returning null tells the runtime the handler could not supply the assembly, so the
            // original load failure surfaces at the code that needed it.
            return assembly;
        }

        /// <summary>
        ///     Write assembly load messages to console and log file.
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <param name="append"></param>
        /// <param name="message"></param>
        /// <param name="arg"></param>
        private static void WriteAssemblyLoadMessage(string logFilePath, bool append, string message, params object[] arg)
        {
            // The same composite format and arguments go to the console and the file; the file is
            // opened and closed per message, so every message is on disk as soon as this returns.
            Console.WriteLine(message, arg);
            // With append false the file is truncated. An exception while opening it is not caught
            // here and propagates out of the caller.
            using (var writer = new StreamWriter(logFilePath, append))
            {
                writer.WriteLine(message, arg);
            }
        }

        private static int Run(ArgumentValues argumentValues)
        {
            // error records the failure code for the current stage: it is reassigned just before
            // each risky step, so whichever step throws leaves its code in place for the catch
            // block and the returned exit code.
            var error = VNServerError.UnspecifiedError;
            ICommNodeServerConnector commNodeServerConnector = null;
            ICacheConnector cacheConnector = null;
            try
            {
                // Init device stack.
                var svStackLogfilePath = Path.Combine(Path.GetDirectoryName(argumentValues.LogfilePath),
                    Path.GetFileNameWithoutExtension(argumentValues.LogfilePath) + "_2" + Path.GetExtension(argumentValues.LogfilePath));

                // Convert cache database.
                ConvertCacheDatabase(argumentValues.VNServerCacheDatabasePath);

                // The device stack logs to a sibling of the main log with _2 inserted before the
                // extension: the default .\VNSrv.log becomes .\VNSrv_2.log.
                DefaultLogger.Write(MessageType.TraceDetailed, "SVStack.Initialize( {0}, {1} )", svStackLogfilePath, argumentValues.IsRunningStandalone);
                // The device database itself is opened by a later call in
                // InitializeDatabaseConnections, whose result is checked.
                SVStack.Initialize(svStackLogfilePath, argumentValues.IsRunningStandalone);
                // From here until the mutex stage, a failure is reported as InitializationError
                // (91). This includes failures of ObjectFactory.Initialize, the configuration
                // output and the connector lookups.
                error = VNServerError.InitializationError;
                // Init service container.
                ObjectFactory.Initialize(argumentValues.LogfilePath, argumentValues.VNServerCacheDatabasePath,
                    argumentValues.LsmDatabasePath, argumentValues.LsmDatabaseIsLocal, argumentValues.CNServerPort);

                // Init infrastructure.
                InitializeInfrastructure();

                // Write information.
                WriteStartupInformation();
                WriteConfigurationInformation();

                // Captured before the later stages that can throw, so the finally block can
                // dispose and compact even when one of them fails.
                commNodeServerConnector = ObjectFactory.CommNodeServerConnector;
                cacheConnector = ObjectFactory.CacheConnector;

                // This code only covers the mutex acquisition in the non-standalone branch; the
                // standalone branch overwrites it right away.
                error = VNServerError.AnotherInstanceAlreadyRunningError;
                if (argumentValues.IsRunningStandalone)
                {
                    // Running in standalone mode without additional path.
                    // If needed, a filter file is exported for the existing system only or must be imported by the caller.
                    argumentValues.LsmDatabasePath = null;
                    // InitializeDatabaseConnections writes error through its out parameter before
                    // throwing, so its failure code (the device stack result or
                    // ConnectVnServerDatabase, 51) is what the catch block logs and Run returns.
                    error = VNServerError.UnspecifiedError;
                    // Connect cache and device database.
                    InitializeDatabaseConnections(out error, argumentValues);

                    WriteDependenciesInformation();
                    DefaultLogger.Write(MessageType.TraceImportant, "Standalone mode established.");
                    // error is already NoError from the successful connection call, so leaving the
                    // loop with q returns 0.
                    DoDebugModeCommandLoop();
                }
                else
                {
                    // The using disposes the mutex when ProcessNewCommands returns or when any
                    // step inside throws, so a second instance can start afterwards.
                    using (LockInstanceMutex())
                    {
                        error = VNServerError.UnspecifiedError;

                        // Connect cache and device database.
                        InitializeDatabaseConnections(out error, argumentValues);

                        // Covers the connection wait, which throws if the CN server is not
                        // reachable within about five seconds.
                        error = VNServerError.CNServerConnectionNotEstablishedError;
                        InitializeCNServerConnector();

                        WriteDependenciesInformation();
                        DefaultLogger.Write(MessageType.TraceVerbose, "VN server started successfully.");
                        error = VNServerError.UnspecifiedError;
                        // Runs the server's main work on this thread; Run only continues, and the
                        // mutex is only released, once this returns.
                        ObjectFactory.VNCommandProcessor.ProcessNewCommands();
                    }

                    // Reached only when ProcessNewCommands returned normally.
                    error = VNServerError.NoError;
                }
            }
            catch (Exception ex)
            {
                DefaultLogger.Write(KnownMessageType.FatalError, "{0}", ex);
                DefaultLogger.Write(MessageType.TraceError, "VN server exits with error code {0}.", error);
            }
            finally
            {
                // Release resources.
                if (commNodeServerConnector != null)
                {
                    commNodeServerConnector.Dispose();
                }

                // Compaction also runs after failures, as long as the cache connector was
                // obtained; a configured value of 0 turns it off, and any other value is passed to
                // CompactDatabase unchanged.
                if ((cacheConnector != null) && (Infrastructure.Configuration.CompactCacheDatabaseVersion != 0))
                {
                    DefaultLogger.Write(MessageType.TraceVerbose, "Compacting cache database...");
                    cacheConnector.CompactDatabase(Infrastructure.Configuration.CompactCacheDatabaseVersion);
                }

                DefaultLogger.Write(MessageType.TraceVerbose, "VN server has finished.");
            }

            return (int)error;
        }

        private static void DoDebugModeCommandLoop()
        {
            // Loops until q is entered, and unknown input just redisplays the menu. Exceptions
            // from a command are printed and the loop continues, so one failed export or import
            // does not end the session.
            while (true)
            {
                ShowStandaloneDebugModeUsage();
                Console.Write("Enter command: ");
                var key = Console.ReadLine();

                try
                {
                    switch (key)
                    {
                        case "e":
                            ObjectFactory.VNCommandProcessor.ProcessExportForStandaloneDebugMode();
                            break;
                        case "i":
                            ObjectFactory.VNCommandProcessor.ProcessImportForStandaloneDebugMode();
                            break;
                        case "r":
                            ObjectFactory.VNCommandProcessor.ResetForStandaloneDebugMode();
                            break;
                        case "q":
                            return;
                    }
                }
                catch (Exception error)
                {
                    Console.WriteLine(error);
                }
            }
        }

        /// <summary>
        ///     Prints standalone debug mode options.
        /// </summary>
        private static void ShowStandaloneDebugModeUsage()
        {
            Console.WriteLine("Available commands:");
            Console.WriteLine(" e          Process export jobs");
            Console.WriteLine(" i          Process imported data");
            Console.WriteLine(" r          Reset generated data");
            Console.WriteLine(" q          Quit");
        }

        private static void InitializeDatabaseConnections(out VNServerError error, ArgumentValues initValues)
        {
            // Legacy code: Connect to device stack.
            DefaultLogger.Write(MessageType.TraceDetailed, "SVStack.Initialize( {0} )", initValues.DeviceDatabasePath);

            // Open device database and query device database version.
            var svstackResult = SVStack.Initialize(initValues.DeviceDatabasePath,
                null);
            // The device stack result is cast directly, so its number becomes the exit code
            // unchanged; 0 means success and any other value aborts.
            error = (VNServerError)svstackResult;
            if (error != VNServerError.NoError)
            {
                throw new ApplicationException(string.Format("Connecting to databases failed, code {0}.", error));
            }

            // Check cache database version.
            var cacheDatabaseVersion = ObjectFactory.CacheConnector.GetDatabaseVersion();
            // Exact string comparison: a database reporting "4.6" is rejected just like an older
            // version. ConvertCacheDatabase runs earlier in Run, so normally only an unconverted
            // or mismatched template lands here.
            if (cacheDatabaseVersion != ExpectedCacheDatabaseVersion)
            {
                // Set before throwing; since error is an out parameter, Run's variable already
                // holds 51 when its catch block runs.
                error = VNServerError.ConnectVnServerDatabase;
                throw new ApplicationException(string.Format("Unexpected cache database version ({0} instead of {1}).",
                    cacheDatabaseVersion, ExpectedCacheDatabaseVersion));
            }

            error = VNServerError.NoError;
            DefaultLogger.Write(MessageType.TraceVerbose, "External systems and resources connected.");
        }

        private static Mutex LockInstanceMutex()
        {
            // When creating a mutex using the constructor then the locked mutex can be closed when restarting the service
            // because it is closed explicitly by the operating system (at least in Windows XP, 7 and 10).
            var mutex = new Mutex(false, "VNCommNodeExtApp");
            // WaitOne(0) tries to take ownership without waiting; false means another process
            // already owns the named mutex.
            if (!mutex.WaitOne(0))
            {
                throw new ApplicationException("Another VN server instance is already running.");
            }

            // Ownership stays with the calling thread; the caller's using block disposes the
            // handle.
            return mutex;
        }

        private static void InitializeCNServerConnector()
        {
            DefaultLogger.Write(MessageType.TraceVerbose, "Establishing CN server connection...");
            var connector = ObjectFactory.CommNodeServerConnector;
            connector.Start();
            // Polls up to 10 times at 500 ms, giving the connector roughly five seconds, and exits
            // early on the first check that sees the connection.
            for (var i = 0; i < 10; i++)
            {
                Thread.Sleep(500);
                if (connector.ConnectionEstablished)
                {
                    break;
                }
            }

            // Checked again after the loop, because the loop ends the same way whether it
            // succeeded or timed out.
            if (!connector.ConnectionEstablished)
            {
                throw new ApplicationException("Establishing CN server connection failed.");
            }

            DefaultLogger.Write(MessageType.TraceVerbose, "CN server connection established.");
        }

        private static void WriteStartupInformation()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            var timestamp = new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2);

            DefaultLogger.Write(MessageType.TraceImportant, "Virtual Network Server Version {0}, Assembly Version {1}, built {2}",
                Infrastructure.ProductVersion, version, timestamp);
        }

        private static void WriteUsageInformation()
        {
            // Logged through the default logger, since Main calls this before any configured
            // logger exists.
            DefaultLogger.Write(MessageType.TraceError,
                "Parameters are missing or have invalid values, usage is:\n" +
                "svvnsrv [-iam] [-fo <logfile>] [-cnp <port>] [-dbn <deviceDatabase>] [-dbnvn <cacheDatabase>] [-dbifn <lsmDatabase>] [-ads_local]");
        }

        private static void WriteConfigurationInformation()
        {
            IConfiguration configuration = Infrastructure.Configuration;

            // When no profile path is set, the shorter format has no {1}, and the extra argument
            // is ignored.
            DefaultLogger.Write(MessageType.TraceImportant,
                string.IsNullOrEmpty(configuration.ProfilerSettings.ResultsFilePath) ? "Trace level {0}, no performance profile written."
                    : "Trace level {0}, performance profile written to \"{1}\".", configuration.LoggerSettings.TraceLevel,
                configuration.ProfilerSettings.ResultsFilePath);

            DefaultLogger.Write(MessageType.TraceImportant, "Interacting with communication node server via {0}.",
                configuration.UseWavenetForCommNodeServer ? "WaveNet API" : "text-based protocol");

            // Parallel transmissions are reported only when the WaveNet API is used and the limit
            // is positive; a limit of 0 or the text protocol is reported as synchronous.
            if (configuration.UseWavenetForCommNodeServer && (configuration.MaxNumberOfParallelTransmissions > 0))
            {
                DefaultLogger.Write(MessageType.TraceImportant, "Using a maximum of {0} parallel asynchronous transmissions.",
                    configuration.MaxNumberOfParallelTransmissions);

                // Each collision group is a sequence of gateway PHIs printed on its own indented
                // line. Two groups {3,7} and {12} give "2 collision group(s) configured. Gateway
                // PHIs are:" followed by "  3,7" and "  12".
                var collisionGroups = configuration.CollisionGroups.ToList();
                var collisionGroupLogMessage = new StringBuilder();
                collisionGroupLogMessage.AppendFormat("{0} collision group(s) configured.{1}", collisionGroups.Count(), collisionGroups.Any() ? " Gateway PHIs are:" : string.Empty);
                foreach (var collisionGroup in collisionGroups)
                {
                    var collisionGroupString = string.Join(",", collisionGroup.Select(phi => phi.ToString()).ToArray());
                    collisionGroupLogMessage.AppendFormat(Environment.NewLine + "  {0}", collisionGroupString);
                }

                DefaultLogger.Write(MessageType.TraceImportant, collisionGroupLogMessage.ToString());
            }
            else
            {
                DefaultLogger.Write(MessageType.TraceImportant, "Using synchronous transmissions.");
            }

            var gatewayLockFilters = configuration.GatewayLockFilters.ToList();
            var gatewayFilterLogMessage = new StringBuilder();
            gatewayFilterLogMessage.AppendFormat("{0} gateway lock filters configured.{1}", gatewayLockFilters.Count(), gatewayLockFilters.Any() ? " Gateway PHIs are:" : string.Empty);
            foreach (var gatewayGroup in gatewayLockFilters)
            {
                // Only each filter's key, a sequence of PHIs, is printed.
                var gatewayGroupString = string.Join(",", gatewayGroup.Key.Select(phi => phi.ToString()).ToArray());
                gatewayFilterLogMessage.AppendFormat(Environment.NewLine + "  {0}", gatewayGroupString);
            }

            DefaultLogger.Write(MessageType.TraceImportant, gatewayFilterLogMessage.ToString());
        }

        private static void WriteDependenciesInformation()
        {
            // Queries the cache database again instead of reusing the value checked in
            // InitializeDatabaseConnections, so the cache connection must be usable here.
            var cacheDatabaseVersion = ObjectFactory.CacheConnector.GetDatabaseVersion();

            DefaultLogger.Write(MessageType.TraceImportant, "Device Stack Version {0}, Device Database Version {1}, Cache Database Version {2}",
                SVStack.GetVersion(), SVStack.GetDeviceDatabaseVersion(), cacheDatabaseVersion);
        }

        private static void InitializeInfrastructure()
        {
            try
            {
                // The assignments run in order, so if one ObjectFactory getter throws, the earlier
                // ones stay set and the later services keep their previous values.
                Infrastructure.Configuration = ObjectFactory.Configuration;
                Infrastructure.Logger = ObjectFactory.Logger;
                Infrastructure.Profiler = ObjectFactory.Profiler;
            }
            catch (Exception exception)
            {
                // The failure is logged and swallowed, so startup continues with whatever
                // configuration and logger the infrastructure holds.
                DefaultLogger.Write(MessageType.TraceWarning, "Initialization failed, using default configuration and logger. ({0})", exception);
            }
        }

        /// <summary>
        ///     Convert cache database if needed.
        /// </summary>
        /// <param name="cacheDatabasePath">Cache database path.</param>
        private static void ConvertCacheDatabase(string cacheDatabasePath)
        {
            // No path means nothing to convert; startup continues and later steps meet the missing
            // path.
            if (string.IsNullOrEmpty(cacheDatabasePath))
            {
                return;
            }

            if (!File.Exists(cacheDatabasePath))
            {
                // Empty database path: deploy empty cache database to make process tell cache database version.
                // Use Copy instead of Move to make sure there is always one database file for storage update process.
                string directory = Path.GetDirectoryName(cacheDatabasePath), fileName = Path.GetFileNameWithoutExtension(cacheDatabasePath);
                // The blank template sits next to the cache database with extension .001: for
                // .\VNSrv.svd it is .\VNSrv.001. If the template is missing too, File.Copy throws
                // and Run reports UnspecifiedError.
                string blankCacheDatabasePath = Path.Combine(directory, fileName + ".001");

                DefaultLogger.Write(MessageType.TraceImportant, "Copy new cache database. Source=\"{0}\", Destination=\"{1}\"",
                    blankCacheDatabasePath, cacheDatabasePath);
                File.Copy(blankCacheDatabasePath, cacheDatabasePath, true);
                // The copied template is not version-checked here; InitializeDatabaseConnections
                // checks it later.
                return;
            }

            // Check cache database version.
            DefaultLogger.Write(MessageType.TraceImportant, "Check cache database for conversion...");
            string cacheDatabaseVersion;
            // FailIfMissing keeps the provider from creating an empty database file when the path
            // does not exist.
            var connectionFormatString = "Data Source={0};FailIfMissing=True;";
            var connectionString = string.Format(connectionFormatString, cacheDatabasePath);
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT PVal FROM Admin WHERE PName='DBVersion';")
                {
                    Connection = connection
                })
                {
                    // A missing Admin row yields null, which differs from the expected version and
                    // so triggers conversion; a missing Admin table makes the query throw.
                    cacheDatabaseVersion = (string)command.ExecuteScalar();
                }
            }

            DefaultLogger.Write(MessageType.TraceImportant, "Getting cache database version. Current=\"{0}\", Expected=\"{1}\"",
                cacheDatabaseVersion, ExpectedCacheDatabaseVersion);
            if (cacheDatabaseVersion != ExpectedCacheDatabaseVersion)
            {
                // Copy tables from current database and use deployed database as new target.
                string directory = Path.GetDirectoryName(cacheDatabasePath), fileName = Path.GetFileNameWithoutExtension(cacheDatabasePath);
                string backupPath = cacheDatabasePath + ".bak", blankCacheDatabasePath = Path.Combine(directory, fileName + ".001");
                // For .\VNSrv.svd these are .\VNSrv.svd.bak (backup), .\VNSrv.001 (template),
                // .\VNSrv.tmp (conversion target) and .\VNSrv.tmp.compacted (final file).
                string tempPath = Path.Combine(directory, fileName + ".tmp"), compactedPath = tempPath + ".compacted";

                DefaultLogger.Write(MessageType.TraceImportant, "Prepare new cache database. Source=\"{0}\", Destination=\"{1}\"",
                    blankCacheDatabasePath, tempPath);
                // The template is copied rather than moved, so .001 stays available; overwrite
                // true discards any leftover .tmp.
                File.Copy(blankCacheDatabasePath, tempPath, true);

                DefaultLogger.Write(MessageType.TraceImportant, "Convert cache database. Source=\"{0}\", Destination=\"{1}\"",
                    cacheDatabasePath, tempPath);
                // Only the three log tables are carried over; all other content comes from the
                // template.
                CopyCacheDatabaseTables(connectionFormatString, cacheDatabasePath, tempPath);

                // Fix the issue of "[DBEngine] Could not lock file compact.tmp. Error: 2102 (0x836)"
                DefaultLogger.Write(MessageType.TraceImportant, "Compacting cache database...");
                // Releases pooled connections so the source and temp files are no longer held open
                // before VACUUM and File.Replace touch them.
                SQLiteConnection.ClearAllPools();

                // Compact into a new file, as the database engine's compaction did.
                using (var connection = new SQLiteConnection(string.Format(connectionFormatString, tempPath)))
                using (var command = new SQLiteCommand("VACUUM INTO @compactedPath;", connection))
                {
                    connection.Open();
                    command.Parameters.AddWithValue("@compactedPath", compactedPath);
                    // VACUUM INTO writes a compacted copy of the temp database to the new file and
                    // leaves the temp file unchanged; it fails if that file already exists and is
                    // not empty.
                    command.ExecuteNonQuery();
                }
                // Cleared again so the compacted file is not held open when it is swapped in.
                SQLiteConnection.ClearAllPools();

                DefaultLogger.Write(MessageType.TraceImportant, "Replacing cache database. Source=\"{0}\", Destination=\"{1}\", Backup=\"{2}\"",
                    compactedPath, cacheDatabasePath, backupPath);
                // File.Replace moves the compacted file to the cache path and keeps the old
                // database as .bak; the .tmp file stays on disk.
                File.Replace(compactedPath, cacheDatabasePath, backupPath);
            }
        }

        private static void CopyCacheDatabaseTables(string connectionFormatString, string sourceDbFile, string targetDbFile)
        {
            // Both databases are open at the same time. The target must already have the three
            // tables from the template, and the source must have them too, or the SELECT throws.
            using (var sourceConnection = new SQLiteConnection(string.Format(connectionFormatString, sourceDbFile)))
            {
                sourceConnection.Open();
                using (var targetConnection = new SQLiteConnection(string.Format(connectionFormatString, targetDbFile)))
                {
                    targetConnection.Open();
                    // Copy buffer log.
                    // Copy version 0.1 to 3.0.
                    CopyCacheDatabaseTable(sourceConnection, targetConnection, "x_VN_Buffer_Log");

                    // Copy TD log.
                    // Copy version 0.2 to 3.0.
                    CopyCacheDatabaseTable(sourceConnection, targetConnection, "x_VN_TD_Messages_Log");

                    // Copy sorted list log.
                    // Copy version 0.4. to 3.0.
                    CopyCacheDatabaseTable(sourceConnection, targetConnection, "x_sorted_List_Log");
                }
            }
        }

        private static void CopyCacheDatabaseTable(SQLiteConnection sourceConnection, SQLiteConnection targetConnection, string tableName)
        {
            // Read source table.
            DataTable table = null;
            // Reads the whole table into memory through a data adapter.
            using (var sourceCommand = new SQLiteCommand(string.Format("SELECT * FROM {0};", tableName)) { Connection = sourceConnection })
            {
                var sourceSet = new DataSet();
                var sourceAdapter = new SQLiteDataAdapter { SelectCommand = sourceCommand };

                sourceAdapter.Fill(sourceSet);

                table = sourceSet.Tables[0];
            }

            // Write to target table.
            var i = 0;
            // The column list is built once from the source table and reused for every row, so the
            // target needs columns with the same names.
            var columnsCount = table.Columns.Count;
            var columns = new StringBuilder();
            foreach (DataColumn column in table.Columns)
            {
                columns.Append(column.ColumnName);
                if (++i < columnsCount)
                {
                    columns.Append(",");
                }
            }
            using (var targetCommand = new SQLiteCommand())
            {
                targetCommand.Connection = targetConnection;
                // Each row becomes one INSERT with literal values in the same column order. For
                // columns Id and Text and a row 5, a'b the statement is INSERT INTO
                // x_VN_Buffer_Log (Id,Text) VALUES ('5','a''b').
                foreach (DataRow row in table.Rows)
                {
                    i = 0;
                    var builder = new StringBuilder(string.Format("INSERT INTO {0} (", tableName));
                    builder.Append(columns);
                    builder.Append(") VALUES (");
                    foreach (DataColumn column in table.Columns)
                    {
                        var value = row[column];
                        // NULLs stay NULL and booleans are written unquoted as True or False.
                        // Every other value, numbers and dates included, becomes a quoted string
                        // from Convert.ToString with single quotes doubled.
                        if (value == DBNull.Value)
                        {
                            builder.Append("NULL");
                        }
                        else if (column.DataType == typeof(bool))
                        {
                            builder.Append(value);
                        }
                        else
                        {
                            builder.AppendFormat("'{0}'", Convert.ToString(value).Replace("'", "''"));
                        }

                        if (++i < columnsCount)
                        {
                            builder.Append(",");
                        }
                    }

                    builder.Append(")");

                    targetCommand.CommandText = builder.ToString();
                    targetCommand.ExecuteNonQuery();
                }
            }
        }

        private static ArgumentValues ReadArguments(string[] args)
        {
            // Defaults are relative to the working directory; the CN server port and the
            // installation database path have no default.
            var argumentValues = new ArgumentValues
            {
                LogfilePath = @".\VNSrv.log",
                DeviceDatabasePath = @".\Devices.svd",
                VNServerCacheDatabasePath = @".\VNSrv.svd"
            };

            // Unknown switches are skipped. Switches that take a value advance i past it, so the
            // value is never read as a switch; a value switch given last makes args[i] throw
            // IndexOutOfRangeException.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-iam":
                        argumentValues.IsRunningStandalone = true;
                        break;
                    case "-fo":
                        i++;
                        argumentValues.LogfilePath = args[i];
                        break;
                    case "-cnp":
                        i++;
                        // short.Parse throws on non-numeric text or values above 32767; port 0
                        // counts as missing in Main.
                        argumentValues.CNServerPort = short.Parse(args[i], CultureInfo.InvariantCulture);
                        break;
                    case "-dbn":
                        i++;
                        argumentValues.DeviceDatabasePath = args[i];
                        break;
                    case "-dbnvn":
                        i++;
                        argumentValues.VNServerCacheDatabasePath = args[i];
                        break;
                    case "-dbifn":
                        i++;
                        argumentValues.LsmDatabasePath = args[i];
                        break;
                    case "-ads_local":
                        argumentValues.LsmDatabaseIsLocal = true;
                        break;
                }
            }

            return argumentValues;
        }

        /// <summary>
        /// Calls to this method are dropped from builds compiled without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        private static void PromptDebug(string message)
        {
            Console.WriteLine("{0}, Infinite debugging lock, waiting to be unlocked.", message);
            var busyWait = true;
            // busyWait is never changed in code, so only a debugger setting it to false ends the
            // wait.
            while (busyWait)
            {
                Thread.Sleep(100);
            }
        }
        #endregion

        /// <summary>
        /// The values are returned as the process exit code. Device stack result codes are cast
        /// into this type unchanged, so numbers not listed here can appear as well.
        /// </summary>
        private enum VNServerError
        {
            /// <summary>
            ///     No error.
            /// </summary>
            NoError = 0,

            /// <summary>
            ///     Connecting to VN server database failed.
            /// </summary>
            ConnectVnServerDatabase = 51,

            /// <summary>
            ///     CN server connection could not established.
            /// </summary>
            CNServerConnectionNotEstablishedError = 54,

            /// <summary>
            ///     Another VN server is already running.
            /// </summary>
            AnotherInstanceAlreadyRunningError = 55,

            /// <summary>
            ///     Unspecified error.
            /// </summary>
            UnspecifiedError = 90,

            /// <summary>
            ///     Initialization error.
            /// </summary>
            InitializationError = 91
        }

        /// <summary>
        /// A struct, so Main, Run and InitializeDatabaseConnections each work on their own copy; a
        /// change made in Run reaches only the calls Run makes after it.
        /// </summary>
        private struct ArgumentValues
        {
            /// <summary>
            /// True if running in standalone mode.
            /// </summary>
            public bool IsRunningStandalone;

            /// <summary>
            /// Log file path.
            /// </summary>
            public string LogfilePath;
            /// <summary>
            /// Port of the CN server connection.
            /// </summary>
            public short CNServerPort;
            /// <summary>
            /// Path of the device database.
            /// Include the content of the addons folder using its relative path (like custom filter files).
            /// </summary>
            public string DeviceDatabasePath;
            /// <summary>
            /// Path of the additional virtual network device file.
            /// </summary>
            public string VNServerCacheDatabasePath;
            /// <summary>
            /// Path of the installation database of the existing system.
            /// </summary>
            public string LsmDatabasePath;
            /// <summary>
            /// True if the installation database can be accessed locally.
            /// </summary>
            public bool LsmDatabaseIsLocal;
        }
    }
}
