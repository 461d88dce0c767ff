/*
 * Stand-in for the types of the device stack's native core (src/BraraTo.DeviceStack/Module1*.cs, native
 * C++, not rebuilt): the records SVStack hands out and takes in, and the exception for a failed
 * gateway access.
 */
using System;

namespace BraraTo.DeviceStack
{
    /// <summary>
    /// One allocation in a gateway's credential data list memory.
    /// </summary>
    public class CredentialDataListItemMemoryInfo
    {
        public int ListObjectId { get; set; }
        public int CredentialId { get; set; }
        public int Offset { get; set; }
        public int Bytes { get; set; }
    }

    /// <summary>
    /// One part of a lock's basic state as the caller passes it in.
    /// </summary>
    public class LockBasicStatePart
    {
        public byte BitValues { get; set; }
        public ushort Data { get; set; }
        public DateTime DateTime { get; set; }
    }

    /// <summary>
    /// One upstream record read from a gateway; RawData is hex.
    /// </summary>
    public class GatewayUpstreamMessageInfo
    {
        public int GatewayPhi { get; set; }
        public int CredentialId { get; set; }
        public int LockId { get; set; }
        public string RawData { get; set; }
    }

    /// <summary>
    /// A gateway could not be read or written. PendingData is the hex data that was not written
    /// (null when there is none); UpdateGatewayDataBlock.LoadData takes it back for a retry.
    /// </summary>
    public class AccessingGatewayFailedException : ApplicationException
    {
        public AccessingGatewayFailedException(string message, Exception innerException, string pendingData)
            : base(message, innerException)
        {
            PendingData = pendingData;
        }

        public string PendingData { get; private set; }
    }
}

namespace DrvBaseLib
{
    /// <summary>
    /// Internal copy of a lock basic state part.
    /// </summary>
    public class t_VN_OP_BASIC_STATE
    {
        public byte BitValues { get; set; }
        public ushort Data { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class UpstreamMessageContent
    {
        public int Opcode { get; set; }
        public int Prio { get; set; }
        public int BattWarn { get; set; }
    }
}
