/*
 * Defines the calls the server provides to the driver for reaching devices by phi. They cover raw
 * and combined reads and writes, access to stored per-device datasets, lookups of a device's
 * master, notices as a data block transmits, and a message hook.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace BraraTo.DeviceStack
{
    public interface IVNServerCallbacks
    {
        string ReadPublic(int phi, int page);

        void Write(int phi, string payload, string hEAS, int writeSlowTimeout_ms);

        string Read(int phi, int readIndex, int responseLength);

        string GetEas(int phi, int dataset, string hEAS, string payload);

        string WriteRead(int phi, string payload, int Timeout_ms);

        string GetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset);

        void SetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset, int version, int progMem, string dataString);

        int GetMasterDeviceClass(int phi);

        int GetMasterPhi(int phi);

        void TransmitDatablockStarted(int phi, int phiExtension, int dataset);

        /// <summary>
        /// Reports progress as current out of total for the given device and dataset.
        /// </summary>
        void TransmitDatablockProgressed(int current, int total, int phi, int phiExtension, int dataset);

        void TransmitDatablockSucceeded(int phi, int phiExtension, int dataset);

        /// <summary>
        /// Marshals the result as a one-byte boolean for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool SendMessageAndCheckForAbortion(int messageTypeId, int messageId, string descriptionFormat, int nestingLevel, IEnumerable<string> argDescriptions, IEnumerable<object> args);
    }
}
