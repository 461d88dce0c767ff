/*
 * Runs server commands fetched one by one from the lock system manager connector and turns each
 * into a sequence of calls on the gateway processor, the device cache and the export and import
 * processors. Those collaborators are kept in static fields set by the constructor, and the static
 * command handlers read them, so an instance must be built before any command runs. Reset, Export
 * and Synchronize all follow one order: gateway upstream messages are received and postprocessed
 * before the cache is refreshed, and export jobs are preprocessed before credential messages go
 * out. Each command's outcome is reported back to the connector as a result code.
 */
using System;
using System.Linq;
using BraraTo.DeviceStack;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.Utilities;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VirtualNetworkProcessor.Processing;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
    public class CommandProcessor : ICommandProcessor
    {
        /// <summary>
        /// Static, so every instance shares these references and each new construction replaces the
        /// ones set before.
        /// </summary>
        static ILockSysMgrConnector _lockSysMgrConnector;
        static IGatewayProcessor _gatewayProcessor;
        static IDeviceCache _deviceCache;
        static IExportDataPreprocessor _exportDataPreprocessor;
        static IImportDataPostprocessor _importDataPostprocessor;
        static IContextLogger DefaultLogger
        {
            get
            {
                return Infrastructure.Logger.DefaultContextLogger;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandProcessor" /> class.
        /// </summary>
        /// <param name="lockSysMgrConnector">The lock sys MGR connector.</param>
        /// <param name="gatewayProcessor">The gateway processor.</param>
        /// <param name="deviceCache">The device cache.</param>
        /// <param name="exportDataPreprocessor">The export data preprocessor.</param>
        /// <param name="importDataPostprocessor">The import data postprocessor.</param>
        public CommandProcessor(ILockSysMgrConnector lockSysMgrConnector, IGatewayProcessor gatewayProcessor, IDeviceCache deviceCache,
            IExportDataPreprocessor exportDataPreprocessor, IImportDataPostprocessor importDataPostprocessor)
        {
            _lockSysMgrConnector = lockSysMgrConnector;
            _gatewayProcessor = gatewayProcessor;
            _deviceCache = deviceCache;
            _exportDataPreprocessor = exportDataPreprocessor;
            _importDataPostprocessor = importDataPostprocessor;
        }

        /// <summary>
        /// Processes any new AXM commands.
        /// </summary>
        public void ProcessNewCommands()
        {
            VNServerCommand command;
            // Commands are handled one at a time, in the order the connector returns them, until
            // it returns null.
            while ((command = _lockSysMgrConnector.GetNextVNServerCommand()) != null)
            {
                ProcessCommand(command);
            } 
        }

        /// <summary>
        /// Processes the export for standalone debug mode.
        /// </summary>
        public void ProcessExportForStandaloneDebugMode()
        {
            // Runs the same export path a received Export command would, including the
            // empty-gateway check.
            Export();
        }

        /// <summary>
        /// Processes the import for standalone debug mode.
        /// </summary>
        public void ProcessImportForStandaloneDebugMode()
        {
            _importDataPostprocessor.ProcessGatewayUpstreamMessagesHistory();
        }

        /// <summary>
        /// Resets for standalone debug mode.
        /// </summary>
        public void ResetForStandaloneDebugMode()
        {
            Reset();
        }

        static void LogVersion()
        {
            var contextLogger = Infrastructure.Logger.GetLogger();
            // Writes the product version together with the device stack and device database
            // versions as one known message.
            contextLogger.Write(KnownMessage.VersionInfo, Infrastructure.ProductVersion, SVStack.GetVersion(), SVStack.GetDeviceDatabaseVersion());
        }

        static void Reset()
        {
            if (!SVStack.IsRunningStandalone)
            {
                // Gateways are taken from the cache before it is reset so their upstream messages
                // are collected and postprocessed first.
                var phis = _deviceCache.GetAllGateways().Select(gateway => gateway.Phi);
                _gatewayProcessor.ReceiveGatewayUpstreamMessages(phis);
                _importDataPostprocessor.PostprocessGatewayUpstreamMessages();
                // Reset followed by Update loads the cache twice: a full load of every programmed
                // device, then a pass over changed devices only.
                _deviceCache.Reset();
                _deviceCache.Update();
                // Gateways are read again so credential messages go to the set held by the freshly
                // loaded cache.
                phis = _deviceCache.GetAllGateways().Select(gateway => gateway.Phi);
                _gatewayProcessor.SendCredentialMessages(phis);
            }
            else
            {
                // In standalone mode no gateway traffic happens; only the cache is reset.
                _deviceCache.Reset();
            }
        }

        static void Export()
        {
            var gateways = _deviceCache.GetAllGateways();
            // An empty cache makes the export fail with an error that asks for a reset, which then
            // reaches the caller or the Error result.
            if (!gateways.Any())
            {
                throw new ApplicationException(string.Format("No gateways are known to the VN server, please reset."));
            }
            if (!SVStack.IsRunningStandalone)
            {
                // The cache is refreshed before the gateway list is read again, so gateways that
                // changed since the last load are included.
                _deviceCache.Update();
                gateways = _deviceCache.GetAllGateways();
                // The returned gateway identifiers decide which gateways get credential
                // deactivation notifications after the credential messages are sent.
                var gatewayPhisWithNewExportJobs = _exportDataPreprocessor.PreprocessNewExportJobs();
                _gatewayProcessor.SendCredentialMessages(gateways.Select(gateway => gateway.Phi));
                _gatewayProcessor.SendCredentialDeactivationNotifications(gatewayPhisWithNewExportJobs, gateways);
            }
            else
            {
                // In standalone mode the returned gateway identifiers are not used, and
                // credentials go to the gateways read before the check.
                _exportDataPreprocessor.PreprocessNewExportJobs();
                _gatewayProcessor.SendCredentialMessages(gateways.Select(gateway => gateway.Phi));
            }
        }

        /// <summary>
        /// Combines the receiving half of Reset with the sending half of Export, without the
        /// standalone branch or the empty-gateway check.
        /// </summary>
        static void Synchronize()
        {
            var gateways = _deviceCache.GetAllGateways();
            _gatewayProcessor.ReceiveGatewayUpstreamMessages(gateways.Select(gateway => gateway.Phi));
            _importDataPostprocessor.PostprocessGatewayUpstreamMessages();
            _deviceCache.Update();
            gateways = _deviceCache.GetAllGateways();
            var gatewayPhisWithNewExportJobs = _exportDataPreprocessor.PreprocessNewExportJobs();
            _gatewayProcessor.SendCredentialMessages(gateways.Select(gateway => gateway.Phi));
            _gatewayProcessor.SendCredentialDeactivationNotifications(gatewayPhisWithNewExportJobs, gateways);
        }

        static void ProcessCommand(VNServerCommand command)
        {
            DefaultLogger.Write(MessageType.TraceImportant, "Processing VN server command {0}...", command);
            try
            {
                // Tags the device stack's logging with this command's id before any handler runs.
                SVStack.SetLegacyLoggerCommandId(command.Id);
                switch (command.Code)
                {
                    case VNServerCommandCode.Reset:
                        Reset();
                        break;
                    case VNServerCommandCode.Export:
                        Export();
                        break;
                    case VNServerCommandCode.Synchronize:
                        Synchronize();
                        break;
                    case VNServerCommandCode.ProcessImportMessagesHistory:
                        // Not used. Import postprocessing is combined with the commands above.
                        break;
                    // Code values not listed in the switch fall through and are reported as OK.
                    case VNServerCommandCode.GetVersion:
                        LogVersion();
                        break;
                    case VNServerCommandCode.ExportPending:
                        // Returns before a result is set, so the connector gets no result for this
                        // command and the "processed" trace is skipped.
                        return;
                }
                _lockSysMgrConnector.SetVNServerCommandResult(VNServerCommandResult.OK);
                DefaultLogger.Write(MessageType.TraceImportant, "VN server command {0} processed.", command);
            }
            catch (UserAbortException exception)
            {
                _lockSysMgrConnector.SetVNServerCommandResult(VNServerCommandResult.AbortedByUser);
                DefaultLogger.Write(KnownMessageType.Error, "{0}", exception.Message);
            }
            catch (Exception exception)
            {
                _lockSysMgrConnector.SetVNServerCommandResult(VNServerCommandResult.Error);
                DefaultLogger.Write(KnownMessageType.Error, "{0}", exception.ToString());
            }
        }
    }
}
