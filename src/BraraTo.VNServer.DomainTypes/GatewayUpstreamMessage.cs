/*
 * Base class for gateway upstream messages. The raw data is a hex string, and each property
 * decodes its bits from it again on every read.
 */
namespace BraraTo.VNServer.DomainTypes
{
    using System;

    public class GatewayUpstreamMessage
    {
        public int GatewayPhi { get; set; }

        public int CredentialId { get; set; }

        public int LockId { get; set; }

        public string RawData { get; set; }

        public int Priority
        {
            // Priority is the low two bits of byte 0.
            get { return GetRawDataByte(0) & 3; }
        }

        public int OpCode
        {
            get
            {
                // With priority 1, the opcode is bits 2 to 4; otherwise it is bits 2 to 5. For
                // example, byte 0x1D gives priority 1 and opcode 7.
                return Priority == 1 ? (GetRawDataByte(0) & 28) >> 2 : (GetRawDataByte(0) & 60) >> 2;
            }
        }

        public int BitValues
        {
            get
            {
                // With priority 1, the bit values are bits 5 to 7; otherwise they are bits 6 to 7.
                return Priority == 1 ? (GetRawDataByte(0) & 224) >> 5 : (GetRawDataByte(0) & 192) >> 6;
            }
        }

        public int Byte1
        {
            get { return GetRawDataByte(1); }
        }

        public int Byte2
        {
            get { return GetRawDataByte(2); }
        }

        protected int GetRawDataByte(int byteNumber)
        {
            // Each byte takes two hex characters, so byte n starts at character 2n. For example,
            // "0A1B" gives 27 for byte 1.
            return Convert.ToInt32(RawData.Substring(byteNumber * 2, 2), 16);
        }
    }
}
