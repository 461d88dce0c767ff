/*
 * Describes an export job for one gateway in a locking system, with issue, due, expiry and
 * expiry-warning dates, a profile release, a check-only flag and a lifecycle state.
 */
using System;

namespace BraraTo.VNServer.DomainTypes
{
    public class ExportJob
    {
        public LockingSystem LockingSystem { get; set; }
        public int Id { get; set; }
        public int GatewayPhi { get; set; }
        public DateTime IssueDateTime { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime ExpiryWarningDate { get; set; }
        public int ProfileRelease { get; set; }
        public bool CheckOnly { get; set; }
        public ExportJobState State { get; set; }
    }

    /// <summary>
    /// Stored as a short; Deleted is -1, apart from the values 0 to 2.
    /// </summary>
    public enum ExportJobState : short
    {
        Initialized = 0,
        Exported = 1,
        Fetched = 2,
        Deleted = -1
    }
}
