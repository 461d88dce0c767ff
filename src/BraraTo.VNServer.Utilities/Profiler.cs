/*
 * Hands out profile timers wired to a sink's start and finish callbacks. Profiler passes only the
 * description, the nesting level and the two sink methods into each ProfileTimer. The file sink
 * appends one line per finished timer, and the null sink ignores both callbacks.
 */
using System;
using System.Globalization;
using System.IO;

namespace BraraTo.VNServer.Utilities
{
    public class Profiler
    {
        private readonly IProfilerSink _sink;

        public Profiler(IProfilerSink sink)
        {
            _sink = sink;
        }

        public ProfileTimer GetTimer(string codeDescription, int nestingLevel)
        {
            // The method groups become delegates bound to this profiler's sink.
            return new ProfileTimer(codeDescription, nestingLevel, _sink.OnTimerStarted, _sink.OnTimerFinished);
        }
    }

    /// <summary>
    /// Writes a line for each finished timer: time, indentation by nesting level, description and
    /// duration in milliseconds.
    /// </summary>
    public class FileProfilerSink : IProfilerSink
    {
        private readonly object _syncObject = new object();
        private readonly string _path;

        public FileProfilerSink(string path)
        {
            _path = path;
        }

        public void OnTimerStarted(string codeDescription, int nestingLevel)
        {
        }

        public void OnTimerFinished(string codeDescription, TimeSpan duration, int nestingLevel)
        {
            // Example: nesting level 1, "Load", 12.3456 ms gives the time, a tab, "  Load", a tab,
            // then "12.346 ms". The invariant culture keeps '.' as the decimal separator.
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}{2}\t{3:0.000} ms{4}",
                DateTime.Now, new string(' ', 2 * nestingLevel), codeDescription, duration.TotalMilliseconds, Environment.NewLine);
            // Per-instance lock, so lines from concurrent timers of this sink are appended whole.
            lock (_syncObject) File.AppendAllText(_path, line);
        }
    }

    public class NullProfilerSink : IProfilerSink
    {
        public void OnTimerStarted(string codeDescription, int nestingLevel)
        {
        }

        public void OnTimerFinished(string codeDescription, TimeSpan duration, int nestingLevel)
        {
        }
    }
}
