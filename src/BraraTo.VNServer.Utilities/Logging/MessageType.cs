namespace BraraTo.VNServer.Utilities.Logging
{
    /// <summary>
    /// A message type packs what routing needs: the sinks it goes to (third byte), the trace level
    /// each sink compares with its own (second byte) and the type code handed to LSM (low byte).
    /// Trace messages reach console and file only.
    /// </summary>
    public enum MessageType
    {
        TraceError = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Error << 8,
        TraceWarning = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Warning << 8,
        TraceMajor = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Major << 8,
        TraceImportant = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Important << 8,
        TraceVerbose = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Verbose << 8,
        TraceDetailed = (int)SinkType.AllNonUser << 16 | (int)TraceLevel.Detailed << 8
    }

    /// <summary>
    /// User messages: they also reach the LSM sink, with their LSM type code.
    /// </summary>
    public static class KnownMessageType
    {
        public const MessageType Error = (MessageType)((int)SinkType.All << 16 | (int)TraceLevel.Error << 8 | 1);
        public const MessageType FatalError = (MessageType)((int)SinkType.All << 16 | (int)TraceLevel.Error << 8 | 2);
        public const MessageType ActionStart = (MessageType)((int)SinkType.All << 16 | (int)TraceLevel.Important << 8 | 3);
        public const MessageType ActionSuccess = (MessageType)((int)SinkType.All << 16 | (int)TraceLevel.Important << 8 | 4);
        public const MessageType ActionProgress = (MessageType)((int)SinkType.All << 16 | (int)TraceLevel.Verbose << 8 | 5);
    }

    public static class MessageTypeRouting
    {
        public static SinkType GetSinks(this MessageType type)
        {
            return (SinkType)((int)type >> 16);
        }

        public static TraceLevel GetTraceLevel(this MessageType type)
        {
            return (TraceLevel)(((int)type >> 8) & 0xFF);
        }

        public static int GetCode(this MessageType type)
        {
            return (int)type & 0xFF;
        }
    }
}
