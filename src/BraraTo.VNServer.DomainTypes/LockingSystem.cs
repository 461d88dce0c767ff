/*
 * Identifies a locking system by id and extension. ToString prints them in the form "Locking
 * system 12/3".
 */
namespace BraraTo.VNServer.DomainTypes
{
    public class LockingSystem
    {
        public int Id { get; set; }
        public int Extension { get; set; }

        public override string ToString()
        {
            return string.Format("Locking system {0}/{1}", Id, Extension);
        }
    }
}
