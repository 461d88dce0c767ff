/*
 * Turns a Command into a request line of the command protocol. The line is the request type taken
 * from CommandType, a LENGTH field, the subtype name taken from CommandSubtype, and the contents,
 * all joined by semicolons. An unknown type or subtype throws ApplicationException before anything
 * is built.
 */
using System;
using Connector = BraraTo.VNServer.CNServerConnector.Connector;

namespace BraraTo.VNServer.CNServerConnector
{
	/// <summary>
	/// Builds command messages from <see cref="Connector.Command"/> instances.
	/// </summary>
	public class CommandStringBuilder
	{
		/// <summary>
		/// Creates a message string from given command.
		/// </summary>
		/// <param name="command">Command containing data for message string.</param>
		/// <returns>Message string to send to CN server.</returns>
		public string BuildMessage(Connector.Command command)
		{
			string requestType;
			switch (command.CommandType)
			{
				case Connector.CommandType.SendToDevice:
					requestType = "SENDDV";
					break;
				case Connector.CommandType.SendToLSM:
					requestType = "SENDLS";
					break;
				default:
					throw new ApplicationException(string.Format("Unexpected command type {0} specified.", command.CommandType));
			}
			string subtype;
			switch (command.CommandSubtype)
			{
				case Connector.CommandSubtype.SendPacket:
					subtype = "SENDPACKET";
					break;
				case Connector.CommandSubtype.ReadPacket:
					subtype = "READPACKET";
					break;
				case Connector.CommandSubtype.ReadPublic:
					subtype = "READPUBLIC";
					break;
				default:
					throw new ApplicationException(string.Format("Unexpected command {0} specified.", command.CommandSubtype));
			}
			// LENGTH counts the characters of Contents only, padded to eight digits. For example,
			// Device/Read with the contents "PHI=7;INDEX=1;RESPLEN=32" gives
			// "SENDDV;LENGTH=00000024;READPACKET;PHI=7;INDEX=1;RESPLEN=32". A null Contents
			// throws.
			return string.Format("{0};LENGTH={1:D8};{2};{3}", requestType, command.Contents.Length, subtype, command.Contents);
		}
	}
}
