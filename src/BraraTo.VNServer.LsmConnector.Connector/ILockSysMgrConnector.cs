/*
 * Declares the contract for pulling commands one at a time, reporting each command's result and
 * writing log lines. It also covers reading and writing locking-system data: systems, devices,
 * device data sets, export jobs and their items, credential time configurations, deactivations and
 * battery warnings. Two enums give fixed numeric codes for commands and results.
 */
using System.Collections.Generic;

using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.Utilities;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.LsmConnector.Connector
{
    public interface ILockSysMgrConnector
    {
        VNServerCommand CurrentCommand { get; }
        bool IsCurrentCommandAborted { get; }

        VNServerCommand GetNextVNServerCommand();

        void SetVNServerCommandResult(VNServerCommandResult result);

        void WriteCommandLogMessage(LogMessage message, params object[] args);
        /// <summary>
        /// Overload for callers without a LogMessage object, passing id, type code, format, nesting
        /// level and argument descriptions separately.
        /// </summary>
        void WriteCommandLogMessage(int messageId, int messageTypeCode, string descriptionFormat, int nestingLevel, string[] argDescriptions, params object[] args);

        IEnumerable<LockingSystem> GetLockingSystems();
        IEnumerable<LockingSystemDevice> GetDevices(LockingSystem lockingSystem, bool changedOnly);
        /// <summary>
        /// Device data is addressed by phi, phiExtension, device type and dataset number, and
        /// SetDeviceData takes the same key, so data read here can be written back with identical
        /// arguments.
        /// </summary>
        LockingSystemDeviceData GetDeviceData(int phi, int phiExtension, DeviceType deviceType, int dataset);
        void SetDeviceData(int phi, int phiExtension, DeviceType deviceType, int dataset, LockingSystemDeviceData deviceData);
        IEnumerable<ExportJob> GetExportJobs(LockingSystem lockingSystem);
        IEnumerable<ExportJobItem> GetExportJobItems(ExportJob exportJob);
        void SetExportJobState(int exportJobId, ExportJobState state);
        void ReportExportJobTransmissionProgress(int exportJobId, int highestCredentialId, string lockFilter);
        IEnumerable<CredentialTimeConfiguration> GetCredentialTimeConfigurationSets(LockingSystem lockingSystem);
        void SetCredentialTimeConfiguration(CredentialTimeConfiguration timeConfiguration);
        void SetCredentialDeactivated(LockingSystem lockingSystem, int lockId, int lockSlaveId, int deactivatedCredentialId, bool credentialIsG1, DeviceType gatewayType);
        void ReportDirectChangeRequestOrderAsAcknowledged(int orderId);
        void SetLockBatteryWarning(LockingSystem lockingSystem, int lockId, bool isBatteryWarning);
    }

    /// <summary>
    /// Values are set explicitly, so reordering or inserting members never changes an existing
    /// member's number.
    /// </summary>
    public enum VNServerCommandCode
    {
        Reset = 100,
        Export = 101,
        Synchronize = 102,
        ProcessImportMessagesHistory = 103,
        Quit = 104,
        GetVersion = 105,
        ExportPending = 106
    }

    public enum VNServerCommandResult
    {
        OK = 10,
        Error = 11,
        AbortedByUser = 12
    }
}
