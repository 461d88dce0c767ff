/*
 * Describes one log message definition whose properties are set only by the constructors: Id,
 * type, a format text, descriptions of its arguments and a nesting level.
 */
namespace BraraTo.VNServer.Utilities.Logging
{
    public class LogMessage
    {
        /// <summary>
        /// Through the chain below this gives Id 0, an empty format, nesting level 0 and an empty
        /// ParameterDescriptions array.
        /// </summary>
        public LogMessage(MessageType type)
            : this(0, type)
        { }

        public LogMessage(int id, MessageType type)
            : this(id, type, string.Empty)
        { }

        /// <summary>
        /// Chains with nesting level 0; a call passing an int right after the format cannot convert
        /// it to string and so binds to the next overload instead.
        /// </summary>
        public LogMessage(int id, MessageType type, string descriptionFormat, params string[] parameterDescriptions)
            : this(id, type, descriptionFormat, 0, parameterDescriptions)
        { }

        public LogMessage(int id, MessageType type, string descriptionFormat, int nestingLevel, params string[] parameterDescriptions)
        {
            Id = id;
            Type = type;
            DescriptionFormat = descriptionFormat;
            ParameterDescriptions = parameterDescriptions;
            NestingLevel = nestingLevel;
        }

        public int Id
        {
            get;
            private set;
        }

        public MessageType Type
        {
            get;
            private set;
        }

        public string DescriptionFormat
        {
            get;
            private set;
        }

        /// <summary>
        /// The array passed in is stored as given, so whoever holds it can still change its
        /// elements.
        /// </summary>
        public string[] ParameterDescriptions
        {
            get;
            private set;
        }

        public int NestingLevel
        {
            get;
            private set;
        }
    }
}
