/*
 * Immutable key for device data made of Phi, PhiExtension, device type and dataset. It has value
 * equality and a matching hash code, so it can serve as a dictionary key.
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class LockingSystemDeviceDataKey
    {
        public LockingSystemDeviceDataKey(int phi, int phiExtension, DeviceType deviceType, int dataset)
        {
            Phi = phi;
            PhiExtension = phiExtension;
            DeviceType = deviceType;
            Dataset = dataset;
        }

        public readonly int Phi;
        public readonly int PhiExtension;
        public readonly DeviceType DeviceType;
        public readonly int Dataset;

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Exact type check, so an instance of a subclass never counts as equal.
            if (obj.GetType() != typeof(LockingSystemDeviceDataKey)) return false;
            return Equals((LockingSystemDeviceDataKey)obj);
        }

        public bool Equals(LockingSystemDeviceDataKey value)
        {
            // All four fields must match for two keys to be equal.
            return Phi == value.Phi && PhiExtension == value.PhiExtension && DeviceType == value.DeviceType && Dataset == value.Dataset;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each field is mixed in by multiplying by 397 and applying XOR, wrapping on
                // overflow. For example, Phi 1 and PhiExtension 2 give 397 ^ 2 = 399 before the
                // device type and dataset are added.
                int hashCode = Phi;
                hashCode = (hashCode * 397) ^ PhiExtension;
                hashCode = (hashCode * 397) ^ DeviceType.GetHashCode();
                hashCode = (hashCode * 397) ^ Dataset;
                return hashCode;
            }
        }
    }
}
