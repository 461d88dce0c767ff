/*
 * Declares the logger handed out per context, which writes either an ad hoc formatted text of a
 * given type or a predefined LogMessage with its arguments.
 */
namespace BraraTo.VNServer.Utilities.Logging
{
    public interface IContextLogger
    {
        void Write(MessageType type, string descriptionFormat, params object[] args);
        void Write(LogMessage message, params object[] args);
    }
}
