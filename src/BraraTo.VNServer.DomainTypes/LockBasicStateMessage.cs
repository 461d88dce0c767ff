/*
 * Lock state message. Data joins bytes 1 and 2, low byte first, and BatteryWarning tests bit 4 of
 * byte 0.
 */
namespace BraraTo.VNServer.DomainTypes
{
    using System;

    public class LockBasicStateMessage : GatewayUpstreamMessage
    {
        public int Data
        {
            get { return Byte2 * 256 + Byte1; }
        }

        public DateTime Date { get; set; }

        public bool BatteryWarning
        {
            get { return (GetRawDataByte(0) & 0x10) != 0; }
        }
    }
}
