/*
 * Plain record tying a credential in a locking system to a validity window from ValidFrom to
 * ValidTo, timezone groups for G1 and G2, and an expiration delta in hours.
 */
using System;

namespace BraraTo.VNServer.DomainTypes
{
    public class CredentialTimeConfiguration
    {
        public int Id { get; set; }
        public LockingSystem LockingSystem { get; set; }
        public int CredentialId { get; set; }
        public int G1CredentialId { get; set; }
        public int TimezoneGroupG1 { get; set; }
        public int TimezoneGroupG2 { get; set; }
        
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public int ExpirationDeltaHours { get; set; }
    }
}
