/*
 * Device data compared by value across Version, ProgMem and the byte contents, with a hash code
 * that agrees with that equality.
 */
using System.Linq;

namespace BraraTo.VNServer.DomainTypes
{
    public class LockingSystemDeviceData
    {
        public int Version { get; set; }
        public int ProgMem { get; set; }
        public byte[] Data { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Exact type check, so an instance of a subclass never counts as equal.
            if (obj.GetType() != typeof(LockingSystemDeviceData)) return false;
            return Equals((LockingSystemDeviceData)obj);
        }

        public bool Equals(LockingSystemDeviceData value)
        {
            // Two null Data arrays are equal, and a null array never equals a non-null one.
            // Otherwise the bytes are compared in order.
            return Version == value.Version && ProgMem == value.ProgMem && ((Data == null && value.Data == null) || (Data != null && value.Data != null && Data.SequenceEqual(value.Data)));
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 can overflow, and unchecked lets the value wrap instead of
            // throwing.
            unchecked
            {
                int hashCode = Version;
                hashCode = (hashCode * 397) ^ ProgMem;
                if (Data != null)
                {
                    // Every byte is folded in, so equal arrays hash alike. A null array leaves
                    // only the hash of Version and ProgMem.
                    hashCode = Data.Aggregate(hashCode, (current, b) => (current * 397) ^ b.GetHashCode());
                }
                
                return hashCode;
            }
        }
    }
}
