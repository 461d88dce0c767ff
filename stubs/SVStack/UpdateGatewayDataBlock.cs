/*
 * Stand-in for the gateway data block of the device stack's native core (src/BraraTo.DeviceStack/Module1*.cs,
 * native C++, not rebuilt). The block collects commands for a gateway's credential data list as
 * hex data and Execute writes them to the gateway in packets through CallbackRegistry.VNServerCallbacks.
 * Each gateway has one credential data list of CredentialDataListMemorySize bytes; its id comes from
 * the gateway phi (SVStack.GetCredentialDataListObjectId).
 * Commands (code(1) bodyLength(2) body, numbers big-endian):
 *   10 deactivate list: listObjectId(2)
 *   11 write list item: listObjectId(2) credentialId(2) messageId(1) offset(2) message
 *   12 activate list:   listObjectId(2) count(2), then credentialId(2) offset(2) bytes(2) per item
 * Packets: header kind 01, packetNumber(2), packetCount(2) (5 bytes) and up to 143 bytes of the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraraTo.DeviceStack
{
    public class UpdateGatewayDataBlock : IDisposable
    {
        /// <summary>
        /// Size in bytes of a gateway's credential data list memory.
        /// </summary>
        public const int CredentialDataListMemorySize = 4096;

        /// <summary>
        /// Header plus payload of a packet; the transport takes no more.
        /// </summary>
        private const int MaxPacketSize = 148;

        private const int PacketHeaderSize = 5;

        private static readonly string[] ProgressArgDescriptions = { "current", "total", "phi", "phi extension", "dataset" };

        private readonly int _gatewayPhi;

        private readonly string _listName;

        private readonly int _listObjectId;

        private readonly List<byte> _data = new List<byte>();

        public UpdateGatewayDataBlock(int gatewayPhi, string listName)
        {
            _gatewayPhi = gatewayPhi;
            _listName = listName;
            _listObjectId = SVStack.GetCredentialDataListObjectId(gatewayPhi, null);
        }

        /// <summary>
        /// The stand-in does not model gateway firmware, so no gateway has the EAP size bug.
        /// </summary>
        public bool GatewayHasEapSizeBug
        {
            get { return false; }
        }

        /// <summary>
        /// Adds hex data, such as the pending data of a failed Execute, to the block.
        /// </summary>
        public void LoadData(string data)
        {
            _data.AddRange(Convert.FromHexString(data));
        }

        public void DeactivateCredentialDataList()
        {
            var body = new List<byte>();
            SVStack.AddValue(body, _listObjectId, 2);
            SVStack.AddCommand(_data, 0x10, body);
        }

        /// <summary>
        /// Places the message (hex) in the first gap of the list memory that the current allocations
        /// leave and adds it to the block; returns null when no gap is large enough.
        /// </summary>
        public CredentialDataListItemMemoryInfo AddCredentialMessageStringToCredentialDataList(int credentialId, int messageId,
            string message, IEnumerable<CredentialDataListItemMemoryInfo> currentAllocations)
        {
            byte[] bytes = Convert.FromHexString(message);
            int offset = 0;
            foreach (var allocation in currentAllocations.OrderBy(allocation => allocation.Offset))
            {
                if (allocation.Offset - offset >= bytes.Length)
                {
                    break;
                }
                offset = Math.Max(offset, allocation.Offset + allocation.Bytes);
            }
            if (offset + bytes.Length > CredentialDataListMemorySize)
            {
                return null;
            }

            var body = new List<byte>();
            SVStack.AddValue(body, _listObjectId, 2);
            SVStack.AddValue(body, credentialId, 2);
            SVStack.AddValue(body, messageId, 1);
            SVStack.AddValue(body, offset, 2);
            body.AddRange(bytes);
            SVStack.AddCommand(_data, 0x11, body);

            return new CredentialDataListItemMemoryInfo
            {
                ListObjectId = _listObjectId, CredentialId = credentialId, Offset = offset, Bytes = bytes.Length
            };
        }

        public void ActivateCredentialDataList(IEnumerable<CredentialDataListItemMemoryInfo> allocations)
        {
            var items = allocations.ToList();
            var body = new List<byte>();
            SVStack.AddValue(body, _listObjectId, 2);
            SVStack.AddValue(body, items.Count, 2);
            foreach (var item in items)
            {
                SVStack.AddValue(body, item.CredentialId, 2);
                SVStack.AddValue(body, item.Offset, 2);
                SVStack.AddValue(body, item.Bytes, 2);
            }
            SVStack.AddCommand(_data, 0x12, body);
        }

        /// <summary>
        /// Bytes that Execute writes, packet headers included.
        /// </summary>
        public int EstimateDataAmount()
        {
            return _data.Count + GetPacketCount() * PacketHeaderSize;
        }

        /// <summary>
        /// Writes the block's data in packets. When the server asks to abort or a write fails, throws
        /// AccessingGatewayFailedException with the data not yet written.
        /// </summary>
        public void Execute()
        {
            var callbacks = CallbackRegistry.VNServerCallbacks;
            int payloadSize = MaxPacketSize - PacketHeaderSize;
            int total = GetPacketCount();

            callbacks.TransmitDatablockStarted(_gatewayPhi, 0, 0);
            for (int current = 1; current <= total; current++)
            {
                var packet = _data.Skip((current - 1) * payloadSize).Take(payloadSize).ToArray();
                if (callbacks.SendMessageAndCheckForAbortion(5, 18, "Transmitting datablock packet {0} of {1} for phi {2}.", 3,
                    ProgressArgDescriptions, new object[] { current, total, _gatewayPhi, 0, 0 }))
                {
                    throw Failed(current, "Transmission aborted", null);
                }
                try
                {
                    callbacks.Write(_gatewayPhi, Convert.ToHexString(packet), SVStack.PacketHeader(1, current, total), SVStack.WriteSlowTimeoutMs);
                }
                catch (Exception x)
                {
                    throw Failed(current, x.Message, x);
                }
                callbacks.TransmitDatablockProgressed(current, total, _gatewayPhi, 0, 0);
            }
            callbacks.TransmitDatablockSucceeded(_gatewayPhi, 0, 0);
            SVStack.Log("Data block for {0} of gateway {1}: {2} byte(s) written in {3} packet(s).", _listName, _gatewayPhi, _data.Count, total);
            _data.Clear();
        }

        public void Dispose()
        {
            _data.Clear();
        }

        private int GetPacketCount()
        {
            int payloadSize = MaxPacketSize - PacketHeaderSize;
            return (_data.Count + payloadSize - 1) / payloadSize;
        }

        private AccessingGatewayFailedException Failed(int packet, string reason, Exception innerException)
        {
            var pending = _data.Skip((packet - 1) * (MaxPacketSize - PacketHeaderSize)).ToArray();
            SVStack.Log("Data block for {0} of gateway {1}: packet {2} not written ({3}), {4} byte(s) pending.",
                _listName, _gatewayPhi, packet, reason, pending.Length);
            return new AccessingGatewayFailedException(string.Format("Writing gateway {0} failed: {1}.", _gatewayPhi, reason),
                innerException, Convert.ToHexString(pending));
        }
    }
}
