/*
 * Declares the settings contract the server reads its options through, plus two plain value
 * structs that group the logger and profiler options. Logger is write-only, while every other
 * member is read-only.
 */
using System.Collections.Generic;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.Utilities.Configuration
{
    public struct LoggerSettings
    {
        public TraceLevel TraceLevel;
        public int SizeThreshold;
    }
    
    public struct ProfilerSettings
    {
        public string ResultsFilePath;
    }

    public interface IConfiguration
    {
        #region Properties
        ILogger Logger { set; }
        LoggerSettings LoggerSettings { get; }
        ProfilerSettings ProfilerSettings { get; }
        bool UseWavenetForCommNodeServer { get; }
        int CompactCacheDatabaseVersion { get; }
        int LsmCommandTimeout { get; }
        int MaxNumberOfParallelTransmissions { get; }
        IEnumerable<IEnumerable<int>> CollisionGroups  { get;  }
        /// <summary>
        /// Each pair holds gateway phis as its key and lock Ids as its value;
        /// Infrastructure.GetBelongingLocksPerGateway merges these pairs per gateway.
        /// </summary>
        IEnumerable<KeyValuePair<IEnumerable<int>, IEnumerable<int>>> GatewayLockFilters { get; }
        #endregion
    }
}
