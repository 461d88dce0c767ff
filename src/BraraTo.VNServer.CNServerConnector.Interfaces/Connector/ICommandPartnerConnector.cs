/*
 * A Command carries a CommandType, a CommandSubtype and string contents. Send hands a Command to a
 * disposable connector and returns a Response with a CommandType and payload.
 */
using System;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
    public struct Command
    {
        public CommandType CommandType;
        public CommandSubtype CommandSubtype;
        public string Contents;
    }

    public struct Response
    {
        public CommandType CommandType;
        public string Payload;
    }

    public enum CommandType
    {
        SendToLSM = 0,
        /// <summary>
        /// Takes the implicit value 1, following SendToLSM's explicit 0.
        /// </summary>
        SendToDevice
    }

    public enum CommandSubtype
    {
        SendPacket = 0,
        ReadPacket,
        ReadPublic
    }

    public interface ICommandPartnerConnector : IDisposable
    {
        bool ConnectionEstablished { get; }

        /// <summary>
        /// The port is a short, so values above 32767 cannot be passed.
        /// </summary>
        void Start(bool asServer, short port);
        Response Send(Command command);
    }
}
