/*
 * Log sinks that filter each message by a trace level and write it as one formatted text line to
 * the console, to a file rotated by size, or nowhere. LogSinkBase.Write compares the level carried
 * by the message type with the sink's own level, replaces null arguments with an empty array and
 * passes the message to the derived OnWrite. The console and file sinks build their text with
 * FormatMessageString before taking their lock, so only the output itself is serialized.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace BraraTo.VNServer.Utilities.Logging
{
    public abstract class LogSinkBase : ILogSink
    {
        /// <summary>
        /// Set once per sink; a message passes when its type's trace level is less than or equal to
        /// this value.
        /// </summary>
        private readonly TraceLevel _traceLevel;

        protected LogSinkBase(TraceLevel traceLevel)
        {
            _traceLevel = traceLevel;
        }

        public void Write(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
            if (message.Type.GetTraceLevel() <= _traceLevel)
            {
                OnWrite(message, args ?? new object[0], contextDescription, trace);
            }
        }

        protected abstract void OnWrite(LogMessage message, object[] args, string contextDescription, StackTrace trace);

        /// <summary>
        /// Example: nesting level 2, context "GW 7", format "Sent {0}" with argument 3 gives the
        /// timestamp, a space, four spaces of indent, then "[GW 7] Sent 3". A stack trace, when
        /// given, follows on the next line.
        /// </summary>
        protected static string FormatMessageString(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
            var text = new StringBuilder();
            text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ');
            text.Append(' ', 2 * message.NestingLevel);
            if (!string.IsNullOrEmpty(contextDescription)) text.Append('[').Append(contextDescription).Append("] ");
            // Without arguments the format text is used verbatim, so braces in it are not parsed;
            // with arguments, string.Format throws FormatException for a placeholder index beyond
            // the arguments.
            text.Append(args != null && args.Length > 0
                ? string.Format(CultureInfo.InvariantCulture, message.DescriptionFormat, args)
                : message.DescriptionFormat);
            if (trace != null) text.Append(Environment.NewLine).Append(trace);
            return text.ToString();
        }
    }

    public class ConsoleLogSink : LogSinkBase
    {
        /// <summary>
        /// Static, so every console sink shares one lock and whole lines are written one at a time.
        /// </summary>
        private static readonly object SyncObject = new object();

        public ConsoleLogSink(TraceLevel traceLevel) : base(traceLevel)
        {
        }

        protected override void OnWrite(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
            var text = FormatMessageString(message, args, contextDescription, trace);
            lock (SyncObject) Console.WriteLine(text);
        }
    }

    /// <summary>
    /// Appends to a log file; once the file has grown past the size threshold (bytes, 0 for none)
    /// it is moved to "&lt;path&gt;.bak" and a new file is begun.
    /// </summary>
    public class FileLogSink : LogSinkBase
    {
        /// <summary>
        /// Per instance; it makes the size check, the rotation and the append one step for this
        /// sink.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly string _path;
        private readonly int _sizeThreshold;

        public FileLogSink(string path, TraceLevel traceLevel, int sizeThreshold) : base(traceLevel)
        {
            _path = path;
            _sizeThreshold = sizeThreshold;
        }

        protected override void OnWrite(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
            var text = FormatMessageString(message, args, contextDescription, trace);
            lock (_syncObject)
            {
                // The file is rotated before an append, and only once it is already at or past the
                // threshold, so it can overrun by one line. Example: threshold 1000, file at 990
                // bytes, a 50-byte line leaves 1040 bytes, and the next write moves the file
                // first.
                if (_sizeThreshold > 0 && File.Exists(_path) && new FileInfo(_path).Length >= _sizeThreshold)
                {
                    // Overwriting replaces an older .bak, so only one backup is kept.
                    File.Move(_path, _path + ".bak", true);
                }
                File.AppendAllText(_path, text + Environment.NewLine);
            }
        }
    }

    public class NullLogSink : ILogSink
    {
        public void Write(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
        }
    }
}
