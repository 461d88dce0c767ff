/*
 * Routes log messages to sinks keyed by sink type. ContextLogger objects add a context description
 * and forward to Logger.Write, which hands the message to each sink whose key shares a bit with
 * the sinks encoded in the message type. The default context logger is created once in the
 * constructor with a null context, while GetLogger with a description builds a new one on every
 * call.
 */
using System.Collections.Generic;

namespace BraraTo.VNServer.Utilities.Logging
{
    public class Logger : ILogger
    {
        /// <summary>
        /// The caller's dictionary is kept as passed, not copied.
        /// </summary>
        private readonly Dictionary<SinkType, ILogSink> _sinks;

        public Logger(Dictionary<SinkType, ILogSink> sinks)
        {
            _sinks = sinks;
            DefaultContextLogger = new ContextLogger(this, null);
        }

        public IContextLogger DefaultContextLogger { get; private set; }

        public IContextLogger GetLogger()
        {
            return DefaultContextLogger;
        }

        public IContextLogger GetLogger(string contextDescription)
        {
            return new ContextLogger(this, contextDescription);
        }

        internal void Write(LogMessage message, object[] args, string contextDescription)
        {
            // Callers pass no message where they want no logging.
            if (message == null) return;
            foreach (var sink in _sinks)
            {
                // Bitwise test: trace types, which are built with AllNonUser, skip any sink whose
                // key lies outside that mask. Each sink that is reached then applies its own trace
                // level.
                if ((message.Type.GetSinks() & sink.Key) != 0)
                {
                    sink.Value.Write(message, args, contextDescription, null);
                }
            }
        }
    }

    public class ContextLogger : IContextLogger
    {
        private readonly Logger _logger;
        private readonly string _contextDescription;

        public ContextLogger(Logger logger, string contextDescription)
        {
            _logger = logger;
            _contextDescription = contextDescription;
        }

        public void Write(MessageType type, string descriptionFormat, params object[] args)
        {
            _logger.Write(new LogMessage(0, type, descriptionFormat), args, _contextDescription);
        }

        public void Write(LogMessage message, params object[] args)
        {
            _logger.Write(message, args, _contextDescription);
        }
    }
}
