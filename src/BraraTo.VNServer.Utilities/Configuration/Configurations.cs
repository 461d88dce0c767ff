/*
 * Supplies program settings through IConfiguration. DefaultConfiguration fills in fixed defaults.
 * FileConfiguration overwrites them from the virtualNetworkServer section and appSettings, caps
 * two values at constant maxima and parses the phi and lock-id lists into integer lists. Both list
 * settings start as empty lists, never null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.Utilities.Configuration
{
    /// <summary>
    /// The configuration in force before the program's config file has been read.
    /// </summary>
    public class DefaultConfiguration : IConfiguration
    {
        /// <summary>
        /// Write-only to outsiders; only this class and its subclasses can read it back.
        /// </summary>
        public ILogger Logger { protected get; set; }
        public LoggerSettings LoggerSettings { get; protected set; }
        public ProfilerSettings ProfilerSettings { get; protected set; }
        public bool UseWavenetForCommNodeServer { get; protected set; }
        public int CompactCacheDatabaseVersion { get; protected set; }
        public int LsmCommandTimeout { get; protected set; }
        public int MaxNumberOfParallelTransmissions { get; protected set; }
        public IEnumerable<IEnumerable<int>> CollisionGroups { get; protected set; }
        public IEnumerable<KeyValuePair<IEnumerable<int>, IEnumerable<int>>> GatewayLockFilters { get; protected set; }

        public DefaultConfiguration()
        {
            // With no config read yet, everything is traced and the size threshold is 0.
            LoggerSettings = new LoggerSettings { TraceLevel = TraceLevel.All, SizeThreshold = 0 };
            CompactCacheDatabaseVersion = ConfigurationConstants.DefaultCompactCacheDatabaseVersion;
            // -1 asks for the default command timeout, as the connector's timeout parameter
            // expects.
            LsmCommandTimeout = -1;
            MaxNumberOfParallelTransmissions = ConfigurationConstants.DefaultNumberOfParallelTransmissions;
            CollisionGroups = new List<IEnumerable<int>>();
            GatewayLockFilters = new List<KeyValuePair<IEnumerable<int>, IEnumerable<int>>>();
        }
    }

    /// <summary>
    /// The configuration from the program's config file: the virtualNetworkServer section and the
    /// appSettings traceLevel (a TraceLevel name), logSizeThreshold (bytes) and profilerResultsFile.
    /// </summary>
    public class FileConfiguration : DefaultConfiguration
    {
        public FileConfiguration()
        {
            // Reading the section and appSettings here means a malformed config file throws from
            // the constructor.
            var section = VnServerSection.Settings;
            var appSettings = ConfigurationManager.AppSettings;
            LoggerSettings = new LoggerSettings
            {
                TraceLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), appSettings["traceLevel"] ?? "All", true),
                SizeThreshold = int.Parse(appSettings["logSizeThreshold"] ?? "0")
            };
            ProfilerSettings = new ProfilerSettings { ResultsFilePath = appSettings["profilerResultsFile"] };
            UseWavenetForCommNodeServer = section.UseWavenetForCommNodeServer;
            // Values above the constant maximum are lowered to it; values below it are kept as
            // they are.
            CompactCacheDatabaseVersion = Math.Min(section.CompactCacheDatabaseVersion, ConfigurationConstants.MaxNumerOfCompactCacheDatabaseVersion);
            LsmCommandTimeout = section.LsmCommandTimeout;
            MaxNumberOfParallelTransmissions = Math.Min(section.Transmission.MaxNumberOfParallelTransmissions, ConfigurationConstants.MaxNumberOfParallelTransmissions);
            // Each collision group becomes one list of phi numbers.
            CollisionGroups = section.Transmission.CollisionGroups.Cast<CollisionGroup>()
                .Select(group => ParseList(group.PhiList)).ToList();
            // Each filter pairs its parsed gateway phi list (Key) with its parsed lock id list
            // (Value).
            GatewayLockFilters = section.GatewayLockFilters.Cast<GatewayLockFilter>()
                .Select(filter => new KeyValuePair<IEnumerable<int>, IEnumerable<int>>(ParseList(filter.GatewayPhiList), ParseList(filter.LockIdList))).ToList();
        }

        private static IEnumerable<int> ParseList(string list)
        {
            // Comma, semicolon and space all separate entries, and empty entries are dropped, so
            // "1, 2;;3" gives [1, 2, 3]. Any non-integer token throws FormatException.
            return list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }
    }
}
