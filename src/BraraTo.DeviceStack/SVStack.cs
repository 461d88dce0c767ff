/*
 * Exposes static entry points for the server, and each one forwards to another member of the
 * SVStack class after a small amount of input checking or conversion. A credential message is
 * built by routing on the device type. The battery state is worked out by copying the caller's
 * status parts into the internal record type before the computation. The shared field
 * CredentialDataListName supplies the list name for every gateway data block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DrvBaseLib;

namespace BraraTo.DeviceStack
{
    public partial class SVStack
    {
        public static bool IsRunningStandalone
        {
            // The getter's result is marshalled as a one-byte value for native callers.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return GetIsRunningStandalone();
            }
        }

        public static string GetVersion()
        {
            return GetDriverVersion();
        }

        public static string GetDeviceDatabaseVersion()
        {
            // Reads the PVal column from the Admin table for the row whose PName is DBVersion.
            return GetReaderData("PVal", "Admin", "PName='DBVersion'", 0, "");
        }

        public static string CreateCredentialDataMessage(int deviceTypeAsInt, string Payload)
        {
            string result;
            // Both device types pass the same config value, 1, and differ only in whether the
            // write or read query builds the message.
            const int VNConfig_Init_Local_Readers = 1;
            // Type 2 selects the write query and type 3 the read query, so a value of 1 or 4
            // reaches the throw and no message is built.
            if (deviceTypeAsInt == 2)
            {
                result = WriteQuery(VNConfig_Init_Local_Readers, Payload);
            }
            else if (deviceTypeAsInt == 3)
            {
                result = ReadQuery(VNConfig_Init_Local_Readers, Payload);
            }
            else
            {
                throw new ApplicationException("Invalid credential device type.");
            }
            return result;
        }

        public static UpdateGatewayDataBlock GetUpdateGatewayDataBlock(int gatewayPhi)
        {
            return new UpdateGatewayDataBlock(gatewayPhi, CredentialDataListName);
        }

        public static int DetermineLockBatteryState(int phi, IEnumerable<LockBasicStatePart> lockBasicStateParts)
        {
            // The integer returned by FillContentWriteMessage for this phi and the converted
            // records is the battery state.
            return FillContentWriteMessage(phi, ConvertToInternalType(lockBasicStateParts));
        }

        /// <summary>
        /// Copies BitValues, Data and DateTime from each part in enumeration order. Empty input
        /// gives an empty list, and a null sequence throws at GetEnumerator.
        /// </summary>
        private static List<t_VN_OP_BASIC_STATE> ConvertToInternalType(IEnumerable<LockBasicStatePart> lockBasicStateParts)
        {
            t_VN_OP_BASIC_STATE item = null;
            List<t_VN_OP_BASIC_STATE> result = null;
            IEnumerator<LockBasicStatePart> enumerator = null;
            LockBasicStatePart current = null;

            result = new List<t_VN_OP_BASIC_STATE>();
            enumerator = lockBasicStateParts.GetEnumerator();

            try
            {
                while (enumerator.MoveNext())
                {
                    current = enumerator.Current;
                    item = new t_VN_OP_BASIC_STATE();
                    item.BitValues = current.BitValues;
                    item.Data = current.Data;
                    item.DateTime = current.DateTime;
                    result.Add(item);
                }
            }
            finally
            {
                // Runs even if a property read throws, so the enumerator is always disposed.
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }

            return result;
        }

        public static UpstreamMessageContent ConvertUpstreamMessage(string rawData, string deviceData)
        {
            UpstreamMessageContent upstreamMessageContent = null;
            upstreamMessageContent = new UpstreamMessageContent();
            upstreamMessageContent.Opcode = 0;
            upstreamMessageContent.Prio = 0;
            upstreamMessageContent.BattWarn = 0;
            return upstreamMessageContent;
        }

        public static int SendCredentialProgDataToGateway(int credentialId, int messageId, string messageString, int gatewayPhi)
        {
            return 0;
        }

        /// <summary>
        /// Writes a 0 header at index 0, then up to 4096 values from index 1, then a -1 end marker;
        /// for example three values give 0, a, b, c, -1.
        /// </summary>
        private static unsafe void CopyToDriverStyleArray(int[] managedArray, int* nativeArray)
        {
            // The clamp makes the native buffer need count plus 2 ints, which is at most 4098.
            int offsetToNullElement = managedArray.Length;
            if (offsetToNullElement > 4096)
            {
                offsetToNullElement = 4096;
            }
            nativeArray[0] = 0;
            nativeArray[offsetToNullElement + 1] = -1;
            IntPtr ptr = (IntPtr)(nativeArray + 1);
            Marshal.Copy(managedArray, 0, ptr, offsetToNullElement);
        }

        /// <summary>
        /// Passed to every UpdateGatewayDataBlock built by GetUpdateGatewayDataBlock.
        /// </summary>
        private static string CredentialDataListName = "VN_TD_Containers";
    }
}
