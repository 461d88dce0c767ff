/*
 * Defines which outputs a log entry may reach and how verbose tracing is.
 */
using System;

namespace BraraTo.VNServer.Utilities.Logging
{
    /// <summary>
    /// Flags, so sinks combine bitwise: AllNonUser is 0x06 and All is 0x07.
    /// </summary>
    [Flags]
    public enum SinkType : int
    {
        None = 0x00,
        User = 0x01,
        Console = 0x02,
        Persistent = 0x04,
        AllNonUser = Persistent | Console,
        All = Persistent | Console | User
    }
    public enum TraceLevel : ushort
    {
        Error = 0,
        Warning = 1,
        Major = 2,
        Emphasized = 3,
        Important = 4,
        Verbose = 5,
        Detailed = 6,
        /// <summary>
        /// ushort.MaxValue puts All at or above every named level, so a "&gt;=" test against any
        /// level passes.
        /// </summary>
        All = ushort.MaxValue
    }
}
