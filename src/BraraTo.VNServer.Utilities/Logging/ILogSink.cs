/*
 * Declares an output target that receives each message with its arguments, the writing context's
 * description and a captured stack trace.
 */
using System.Diagnostics;

namespace BraraTo.VNServer.Utilities.Logging
{
    public interface ILogSink
    {
        void Write(LogMessage message, object[] args, string contextDescription, StackTrace trace);
    }
}
