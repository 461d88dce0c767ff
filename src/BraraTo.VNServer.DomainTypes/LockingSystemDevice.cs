/*
 * Describes one device of a locking system by type, state, Phi and PhiExtension, dataset, gateway
 * flag and profile release. IsCredential is true only for the Card and Transponder types.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class LockingSystemDevice
    {
        public LockingSystem LockingSystem { get; set; }
        public int Id { get; set; }
        public DeviceType Type { get; set; }
        public DeviceState State { get; set; }
        public int Phi { get; set; }
        public int PhiExtension { get; set; }
        public int Dataset { get; set; }
        public bool IsGateway { get; set; }
        public int ProfileRelease { get; set; }

        public bool IsCredential
        {
            get { return Type == DeviceType.Card || Type == DeviceType.Transponder; }
        }
    }
    public enum DeviceType
    {
        Null = 0,
        Lock = 1,
        Transponder = 2,
        Card = 3,
        BFieldSlave = 4,
        CardLock = 5,
        Gateway = 6,
        GatewayWithCharger = 7,
        LockingSystem = 8
    }

    /// <summary>
    /// DeviceState starts at 1, so a default value of 0 matches no named state.
    /// </summary>
    public enum DeviceState
    {
        Reset = 1,
        Programmed = 2,
        Deactivated = 3,
        Deleted = 4,
    }
}
