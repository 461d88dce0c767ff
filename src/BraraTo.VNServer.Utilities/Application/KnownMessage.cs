/*
 * Defines the catalogue of fixed log messages the server writes, each a shared LogMessage holding
 * an Id, a message type, a format text, a nesting level and one description per format argument.
 * Callers pass one of these instances with its arguments to IContextLogger.Write, so the format
 * placeholders and the ParameterDescriptions have to stay in step. Most steps come as a Started,
 * Progressed and Succeeded group sharing one nesting level, so the progress and completion lines
 * sit at the same depth as their start line.
 */
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.Utilities.Application
{
    /// <summary>
    /// Holds only static readonly fields, so every use refers to the same LogMessage objects, and
    /// their properties have private setters that nothing outside LogMessage can reassign.
    /// </summary>
    public static class KnownMessage
    {
        /// <summary>
        /// Only strings follow the format here, so the constructor without a nesting level is
        /// chosen and NestingLevel is 0; the three descriptions name placeholders {0}, {1} and {2}
        /// in order.
        /// </summary>
        public static readonly LogMessage VersionInfo = new LogMessage(
            19,
            KnownMessageType.ActionStart,
            "Versions: VN server {0}, stack {1}, device data {2}",
            "VN server version",
            "stack version",
            "device DB version");

        /// <summary>
        /// Also binds to the constructor without a nesting level, giving level 0 and one
        /// description for the {0} gateway placeholder.
        /// </summary>
        public static readonly LogMessage GatewayAccessError = new LogMessage(
            41, KnownMessageType.Error, "Error while accessing gateway {0}.", "gateway");

        /// <summary>
        /// The trailing 2 selects the constructor with a nesting level and leaves
        /// ParameterDescriptions as an empty array, since the text has no placeholders.
        /// </summary>
        public static readonly LogMessage UpdateDevicesStarted = new LogMessage(
            26, KnownMessageType.ActionStart, "Updating data for devices...", 2);
        public static readonly LogMessage UpdateDevicesSucceeded = new LogMessage(
            27, KnownMessageType.ActionSuccess, "Updating data for devices finished.", 2);

        public static readonly LogMessage PreprocessExportDataStarted = new LogMessage(
            42, KnownMessageType.ActionStart, "Preprocessing export data...", 2);
        public static readonly LogMessage PreprocessExportDataSucceeded = new LogMessage(
            44, KnownMessageType.ActionSuccess, "Preprocessing export data finished.", 2);

        public static readonly LogMessage BuildDirectChangeRequestMessagesStarted = new LogMessage(
            24, KnownMessageType.ActionStart, "Building messages for direct change requests...", 2);
        /// <summary>
        /// Progress entries expect the current index first and the total second, e.g. arguments 3
        /// and 10 give "Building messages for direct change request 3 of 10."
        /// </summary>
        public static readonly LogMessage BuildDirectChangeRequestMessagesProgressed = new LogMessage(
            28, KnownMessageType.ActionProgress, "Building messages for direct change request {0} of {1}.", 2, "current", "total");
        public static readonly LogMessage BuildDirectChangeRequestMessagesSucceeded = new LogMessage(
            2, KnownMessageType.ActionSuccess, "Building messages for direct change requests finished.", 2);

        public static readonly LogMessage ReadGatewayUpstreamMessagesStarted = new LogMessage(
            29, KnownMessageType.ActionStart, "Reading gateway upstream messages...", 2);
        public static readonly LogMessage ReadGatewayUpstreamMessagesProgressed = new LogMessage(
            30, KnownMessageType.ActionProgress, "Reading upstream messages for gateway {0} of {1} (phi {2}).", 2, "current", "total", "phi");
        /// <summary>
        /// The two arguments are the count of gateways read and the count that failed, in that
        /// order.
        /// </summary>
        public static readonly LogMessage ReadGatewayUpstreamMessagesSucceeded = new LogMessage(
            31, KnownMessageType.ActionSuccess, "Reading gateway upstream messages finished, read {0} gateway(s), {1} failed.", 2, "total", "failed");

        public static readonly LogMessage PostprocessImportDataStarted = new LogMessage(
            25, KnownMessageType.ActionStart, "Postprocessing import data...", 2);
        public static readonly LogMessage PostprocessImportDataSucceeded = new LogMessage(
            1, KnownMessageType.ActionSuccess, "Postprocessing import data finished.", 2);

        public static readonly LogMessage WritingCredentialMessagesToGatewaysStarted = new LogMessage(
            23, KnownMessageType.ActionStart, "Writing credential messages to gateways...", 2);
        public static readonly LogMessage WritingCredentialMessagesToGatewaysProgressed = new LogMessage(
            21, KnownMessageType.ActionProgress, "Writing credential messages to gateway {0} of {1} (phi {2}).", 2, "current", "total", "phi");
        public static readonly LogMessage WritingCredentialMessagesToGatewaysSucceeded = new LogMessage(
            22, KnownMessageType.ActionSuccess, "Writing credential messages to gateways finished, updated {0} gateway(s), {1} failed.", 2, "total", "failed");

        /// <summary>
        /// These three entries carry the same Ids, 23, 21 and 22, as the credential-message entries
        /// above, so only the object or its text tells them apart.
        /// </summary>
        public static readonly LogMessage WritingCredentialDeactivationNotificationsToGatewaysStarted = new LogMessage(
            23, KnownMessageType.ActionStart, "Writing credential deactivation notifications to gateways...", 2);
        public static readonly LogMessage WritingCredentialDeactivationNotificationsToGatewaysProgressed = new LogMessage(
            21, KnownMessageType.ActionProgress, "Writing credential deactivation notifications to gateway {0} of {1} (phi {2}).", 2, "current", "total", "phi");
        public static readonly LogMessage WritingCredentialDeactivationNotificationsToGatewaysSucceeded = new LogMessage(
            22, KnownMessageType.ActionSuccess, "Writing credential deactivation notifications to gateways finished, updated {0} gateway(s), {1} failed.", 2, "total", "failed");

        /// <summary>
        /// The datablock entries sit one level deeper, at 3, and describe three arguments (phi, phi
        /// extension, dataset) while this text shows only the first.
        /// </summary>
        public static readonly LogMessage TransmitDatablockStarted = new LogMessage(
            32, KnownMessageType.ActionStart, "Transmitting datablock packets for phi {0}...", 3, "phi", "phi extension", "dataset");
        /// <summary>
        /// Five descriptions against three placeholders: current, total and phi appear in the text,
        /// and the last two are only described.
        /// </summary>
        public static readonly LogMessage TransmitDatablockProgressed = new LogMessage(
            18, KnownMessageType.ActionProgress, "Transmitting datablock packet {0} of {1} for phi {2}.", 3,
            "current", "total", "phi", "phi extension", "dataset");
        public static readonly LogMessage TransmitDatablockSucceeded = new LogMessage(
            33, KnownMessageType.ActionSuccess, "Transmitting datablock packets finished for phi {0}.", 3,
            "phi","phi extension", "dataset");

    }
}
