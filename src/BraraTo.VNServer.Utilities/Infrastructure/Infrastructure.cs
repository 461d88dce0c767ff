/*
 * Holds process-wide static access points for configuration, logging and profiling, and turns the
 * configured gateway lock filters into one lock set per gateway. The static constructor installs
 * defaults before first use, so callers can replace Configuration, Logger or Profiler by
 * assignment at startup, and anything read before that sees the defaults. LogGatewayLockFilters
 * builds on GetBelongingLocksPerGateway and reads both Configuration and Logger, so it reflects
 * whichever instances are assigned when it is called.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BraraTo.VNServer.Utilities.Configuration;
using BraraTo.VNServer.Utilities.Logging;
using System.Text;

namespace BraraTo.VNServer.Utilities.Infrastructure
{
    public static class Infrastructure
    {
        public static string ProductVersion
        {
            get
            {
                // Reads the file version of the assembly containing this class; if that attribute
                // is absent, the cast yields null and reading Version throws
                // NullReferenceException.
                AssemblyFileVersionAttribute fileVersion = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute));
                return fileVersion.Version;
            }
        }

        public static IConfiguration Configuration
        {
            get;
            set;
        }

        public static ILogger Logger
        {
            get;
            set;
        }

        public static Profiler Profiler
        {
            get;
            set;
        }

        static Infrastructure()
        {
            Configuration = new DefaultConfiguration();
            // Default logging goes only to the console at TraceLevel.All, and profiling goes to a
            // NullProfilerSink.
            var logSinks = new Dictionary<SinkType, ILogSink> { { SinkType.Console, new ConsoleLogSink(TraceLevel.All) } };
            Logger = new Logger(logSinks);
            Profiler = new Profiler(new NullProfilerSink());
        }

        /// <summary>
        /// Phis listed in several filters get the union of their lock Ids, e.g. filters ({1,2} to
        /// {10,11}) and ({2} to {12}) give 1 to {10,11} and 2 to {10,11,12}; a fresh dictionary is
        /// built on each call.
        /// </summary>
        public static Dictionary<int, HashSet<int>> GetBelongingLocksPerGateway()
        {
            var belongingLocksPerGateway = new Dictionary<int, HashSet<int>>();
            foreach (KeyValuePair<IEnumerable<int>, IEnumerable<int>> gatewayLockFilter in Configuration.GatewayLockFilters)
            {
                foreach (int gatewayPhi in gatewayLockFilter.Key)
                {
                    if (!belongingLocksPerGateway.ContainsKey(gatewayPhi))
                    {
                        belongingLocksPerGateway.Add(gatewayPhi, new HashSet<int>());
                    }
                    belongingLocksPerGateway[gatewayPhi].UnionWith(gatewayLockFilter.Value);
                }
            }
            return belongingLocksPerGateway;
        }

        public static void LogGatewayLockFilters()
        {
            const MessageType msgType = MessageType.TraceVerbose;
            var gatewayLockFilters = GetBelongingLocksPerGateway();
            // Verbose is 5, so only Verbose, Detailed and All pass this test; the map above is
            // still computed when the level is lower.
            if (Configuration.LoggerSettings.TraceLevel >= TraceLevel.Verbose)
            {
                IContextLogger traceLogger = Logger.DefaultContextLogger;
                if (gatewayLockFilters.Count > 0)
                {
                    traceLogger.Write(msgType, "Gateway lock filters detected:");
                }
                foreach (KeyValuePair<int, HashSet<int>> gatewayLocksPair in gatewayLockFilters)
                {
                    var logMessage = new StringBuilder();
                    // Each gateway yields one line such as "  2: 10 11 12", with lock Ids in
                    // HashSet enumeration order.
                    logMessage.AppendFormat("  {0}:", gatewayLocksPair.Key);
                    foreach (int lockId in gatewayLocksPair.Value)
                    {
                        logMessage.AppendFormat(" {0}", lockId);
                    }
                    traceLogger.Write(msgType, logMessage.ToString());
                }
            }
        }
    }
}
