/*
 * Times a block of code through a using statement: the constructor reports the start via a
 * callback and records the time, and Dispose reports the elapsed time with the same description
 * and nesting level. IProfilerSink declares two methods with the same shapes as those two
 * callbacks. Exceptions thrown by either callback are swallowed, so a failing callback never
 * interrupts the timed code.
 */
using System;

namespace BraraTo.VNServer.Utilities
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ProfileTimer : IDisposable
    {
        private readonly string _codeDescription;
        private readonly Action<string, TimeSpan, int> _timerFinishedAction;
        private readonly int _nestingLevel;
        private readonly DateTime _startTime;

        internal ProfileTimer(string codeDescription, int nestingLevel, Action<string, int> timerStartedAction, Action<string, TimeSpan, int> timerFinishedAction)
        {
            _codeDescription = codeDescription;
            _timerFinishedAction = timerFinishedAction;
            _nestingLevel = nestingLevel;

            try
            {
                if (timerStartedAction != null) timerStartedAction(_codeDescription, _nestingLevel);
            }
            catch
            {
            }

            // Taken after the start callback returns, so time spent in that callback is not
            // counted in the duration.
            _startTime = DateTime.Now;
        }

        #region Implementation of IDisposable
        /// <summary>
        /// Each call reports again, measured from the same start time.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_timerFinishedAction != null) _timerFinishedAction(_codeDescription, DateTime.Now - _startTime, _nestingLevel);
            }
            catch
            {
            }
        }
        #endregion
    }

    public interface IProfilerSink
    {
        void OnTimerStarted(string codeDescription, int nestingLevel);
        void OnTimerFinished(string codeDescription, TimeSpan duration, int nestingLevel);
    }
}
