/*
 * Builds the application's service objects once and keeps them in static fields for later lookup
 * through the read-only properties. Initialize creates, in order, the file configuration, the LSM
 * connector, the logger, the CN server connector, the cache and stack connectors, the profiler and
 * the command processor. It then registers the device stack callback handler. Each connector and
 * processor is wrapped in a Castle interface proxy carrying a ProfileInterceptor, so every call
 * made through its interface is timed. The properties return null until Initialize has run, and
 * calling Initialize again replaces every object.
 */
using System.IO;
using Castle.DynamicProxy;
using BraraTo.VNServer.ApplicationIntegration.Integration;
using BraraTo.VNServer.CNServerConnector.Connector;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.LsmConnector.Logging;
using BraraTo.VNServer.SVStackConnector.Connector;
using BraraTo.VNServer.Utilities;
using BraraTo.VNServer.Utilities.Configuration;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VirtualNetworkProcessor;
using BraraTo.VNServer.VirtualNetworkProcessor.Processing;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.ApplicationIntegration.Initialization
{
    public static class ObjectFactory
    {
        /// <summary>
        /// One generator is shared by all proxies; Castle caches the proxy types it generates per
        /// generator, so reusing it avoids generating the same type again.
        /// </summary>
        private static readonly ProxyGenerator ProxyGenerator = new ProxyGenerator();

        private static ICommNodeServerConnector     _commNodeServerConnector;
        private static IConfiguration               _configuration;
        private static ILockSysMgrConnector         _lockSysMgrConnector;
        private static ICacheConnector              _cacheConnector;
        /// <summary>
        /// Unlike the other connectors it has no public property; it is only handed to the gateway,
        /// export and import processors and to nothing else.
        /// </summary>
        private static       IStackConnector        _stackConnector;
        private static ILogger                      _logger;
        private static Profiler                     _profiler;
        private static ICommandProcessor            _vnCommandProcessor;


        public static ICommNodeServerConnector      CommNodeServerConnector     { get { return _commNodeServerConnector; } }
        public static IConfiguration                Configuration               { get { return _configuration; } }
        public static ILockSysMgrConnector          LockSysMgrConnector         { get { return _lockSysMgrConnector; } }
        public static ICacheConnector               CacheConnector              { get { return _cacheConnector; } }
        public static ILogger                       Logger                      { get { return _logger; } }
        public static Profiler                      Profiler                    { get { return _profiler; } }
        public static ICommandProcessor             VNCommandProcessor          { get { return _vnCommandProcessor; } }


        public static void Initialize(string logfilePath, string vnServerCacheDatabasePath, string lsmDatabasePath, bool lsmDatabaseIsLocal, short port)
        {
            _configuration = new FileConfiguration();
            // The processors read the gateway lock filters from the infrastructure when they are created.
            Infrastructure.Configuration = _configuration;

            // Needs the LSM command timeout from the configuration, so the configuration must be
            // created first.
            _lockSysMgrConnector = new LockSysMgrConnector(lsmDatabasePath, lsmDatabaseIsLocal, _configuration.LsmCommandTimeout)
                                   .WithProxy<ILockSysMgrConnector>();
            // Created after the LSM connector because the user log sink writes through it.
            _logger = CreateLogger(logfilePath, _lockSysMgrConnector, _configuration.LoggerSettings.TraceLevel, _configuration.LoggerSettings.SizeThreshold);
            // The configuration gets its logger only now, since building the logger needed the
            // configuration's logger settings.
            _configuration.Logger = _logger;

            // Standalone mode always gets the dummy connector, whatever the configuration says.
            // Otherwise the Wavenet flag picks between the two real connectors, and the port
            // argument is used only by the command connector.
            _commNodeServerConnector = DeviceStack.SVStack.IsRunningStandalone
                                               ? new DummyCommNodeServerConnector().WithProxy<ICommNodeServerConnector>()
                                               : _configuration.UseWavenetForCommNodeServer
                                                     ? new WavenetCommNodeServerConnector().WithProxy<ICommNodeServerConnector>()
                                                     : new CommandCommNodeServerConnector(port).WithProxy<ICommNodeServerConnector>();
            _cacheConnector = new CacheConnector(vnServerCacheDatabasePath).WithProxy<ICacheConnector>();

            _stackConnector = new StackConnector().WithProxy<IStackConnector>();

            // A relative results path is placed beside the log file. For example, logfilePath
            // "C:\logs\vn.log" with ResultsFilePath "prof.txt" gives "C:\logs\prof.txt". If
            // GetDirectoryName returns null, "\" is used as the directory.
            if(!string.IsNullOrEmpty(_configuration.ProfilerSettings.ResultsFilePath))
            {
                var profilerResultsFilePath = Path.Combine(Path.GetDirectoryName(logfilePath) ?? "\\", _configuration.ProfilerSettings.ResultsFilePath);
                _profiler = new Profiler(new FileProfilerSink(profilerResultsFilePath));
            }
            else
            {
                // With no results path the profiler still exists but writes to a null sink, so
                // Profiler is never null after Initialize.
                _profiler = new Profiler(new NullProfilerSink());
            }

            // The parallel transmission limit is passed only when Wavenet is used; otherwise 0 is
            // passed. The inner processors and the command processor are each proxied, so a
            // command call and the processor calls it makes are timed at increasing nesting
            // levels.
            _vnCommandProcessor = new CommandProcessor(_lockSysMgrConnector, new GatewayProcessor(   _lockSysMgrConnector,
                                                                                                     _cacheConnector, 
                                                                                                     _stackConnector,
                                                                                                     _configuration.UseWavenetForCommNodeServer ? _configuration.MaxNumberOfParallelTransmissions : 0,
                                                                                                     _configuration.CollisionGroups).WithProxy<IGatewayProcessor>(),
                                                       new DeviceCache(      _lockSysMgrConnector, _cacheConnector).WithProxy<IDeviceCache>(),
                                                       new ExportDataPreprocessor(_lockSysMgrConnector, _cacheConnector, _stackConnector).WithProxy<IExportDataPreprocessor>(),
                                                       new ImportDataPostprocessor(_lockSysMgrConnector, _cacheConnector, _stackConnector).WithProxy<IImportDataPostprocessor>()
                                                       ).WithProxy<ICommandProcessor>();
            // Registered last, once the CN server, LSM and cache connectors it forwards to exist.
            DeviceStack.CallbackRegistry.VNServerCallbacks = new SVStackVNServerCallbackHandler(_commNodeServerConnector, _lockSysMgrConnector, _cacheConnector);
        }


        /// <summary>
        /// Extension method used on every connector and processor above. The proxy implements
        /// TInterfaceType and forwards each call to target through a new ProfileInterceptor, which
        /// is why the cast succeeds.
        /// </summary>
        private static TInterfaceType WithProxy<TInterfaceType>(this TInterfaceType target)
        {
            return (TInterfaceType)ProxyGenerator.CreateInterfaceProxyWithTarget(typeof(TInterfaceType), target, new ProfileInterceptor());
        }


        /// <summary>
        /// Returns a logger with three sinks keyed by SinkType. The console and file sinks apply
        /// the trace threshold, and the file sink also gets the size threshold. The user sink feeds
        /// messages back to the LSM unless the stack runs standalone, in which case they are
        /// discarded.
        /// </summary>
        private static ILogger CreateLogger(string       logfilePath,
                                            ILockSysMgrConnector lockSysMgrConnector,
                                            TraceLevel   traceLevelThreshold,
                                            int          logfileSizeThreshold)
        {
            var lsmLogSink = DeviceStack.SVStack.IsRunningStandalone ? new NullLogSink() : (ILogSink)new LsmFeedbackLogSink(lockSysMgrConnector);
            var sinks = new System.Collections.Generic.Dictionary<SinkType, ILogSink>
                {
                    { SinkType.Console, new ConsoleLogSink(traceLevelThreshold) },
                    { SinkType.Persistent, new FileLogSink(logfilePath, traceLevelThreshold, logfileSizeThreshold) },
                    { SinkType.User,    lsmLogSink }
                };

            return new Logger(sinks);
        }
    }
}
