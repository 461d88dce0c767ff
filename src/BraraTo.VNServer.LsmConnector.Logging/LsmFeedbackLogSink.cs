/*
 * Forwards each log message to the connector's command log, after swapping any Exception arguments
 * for their Message text so only plain strings reach the connector. Calls to the connector go
 * through a per-instance lock. Any exception the connector throws is caught and printed to the
 * console, not passed back to the logger. A DEBUG-only helper prints the formatted message,
 * command id and code, nesting level, parameter descriptions and arguments.
 */
using System;
using System.Diagnostics;
using System.Linq;

using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.LsmConnector.Logging
{
    public class LsmFeedbackLogSink : LogSinkBase
    {
        #region Fields

        /// <summary>
        /// Serializes WriteCommandLogMessage calls from concurrent OnWrite calls on this instance.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly ILockSysMgrConnector _lockSysMgrConnector;

        #endregion

        #region Construction & Destruction

        public LsmFeedbackLogSink(ILockSysMgrConnector lockSysMgrConnector)
            : base(BraraTo.VNServer.Utilities.Logging.TraceLevel.All)
        {
            _lockSysMgrConnector = lockSysMgrConnector;
        }

        #endregion

        #region Methods

        protected override void OnWrite(LogMessage message, object[] args, string contextDescription, StackTrace trace)
        {
            // Replace exception arguments with exception messages
            args = args.Select(arg =>
                {
                    var exception = arg as Exception;
                    if (exception == null)
                    {
                        return arg;
                    }

                    // For example, an exception whose Message is "Timeout" is passed on as the
                    // string "Timeout"; non-exception arguments are kept as they are.
                    return (object)exception.Message;
                }).ToArray();
            
            try
            {
                lock (_syncObject)
                {
                    _lockSysMgrConnector.WriteCommandLogMessage(message, args);
                }
            }
            catch (Exception ex)
            {
                // The error is swallowed, so a failing connector never breaks the code that logged
                // the message.
                Console.WriteLine(@"Writing to LSM feedback log failed: {0}", ex);
            }
        }

        /// <summary>
        /// Calls to this method are dropped, together with their argument evaluation, unless DEBUG
        /// is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void WriteLsmLogDebugMessage(
            VNServerCommand command,
            LogMessage message,
            object[] args,
            string contextDescription,
            StackTrace trace)
        {
            Console.WriteLine(@"==== LSM Log Sink Begin ====");
            Console.WriteLine(FormatMessageString(message, args, contextDescription, trace));
            // A null command prints N/A for both the id and the code.
            Console.WriteLine(
                @"  Command Id {0} ({1}), nesting level {2}",
                command != null ? command.Id.ToString() : @"N/A",
                command != null ? command.Code.ToString() : @"N/A",
                message.NestingLevel);

            if (message.ParameterDescriptions != null && message.ParameterDescriptions.Length > 0)
            {
                Console.Write(@"  Parameter descriptions:");
                foreach (string description in message.ParameterDescriptions)
                {
                    // Every item, including the last, is followed by a comma, for example " a,
                    // b,".
                    Console.Write(@" {0},", description);
                }
                Console.WriteLine();
            }

            if (args != null && args.Length > 0)
            {
                Console.Write(@"  Arguments:");
                foreach (object arg in args)
                {
                    Console.Write(@" {0},", arg);
                }
                Console.WriteLine();
            }
            Console.WriteLine(@"----------------------------");
        }
        #endregion
    }
}
