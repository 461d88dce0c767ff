/*
 * Parses one reply of the command protocol by pulling semicolon-separated fields from an
 * IResponseReader: a type token, a LENGTH=n field and the command name. Whatever is still
 * available after these fields becomes the payload. The type RESPLS maps to SendToLSM
 * and RESPDV maps to SendToDevice, and any other type throws. A length of zero marks an error reply,
 * which is thrown as an ApplicationException carrying the payload text.
 */
using System;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using Connector = BraraTo.VNServer.CNServerConnector.Connector;

namespace BraraTo.VNServer.CNServerConnector
{
	/// <summary>
	/// Parses messages received from CN server application.
	/// </summary>
	public class ResponseParser
	{
		private const char Separator = ';';
		private const char ValueSeparator = '=';
		
		/// <summary>
		/// Reads response from portion reader.
		/// </summary>
		/// <param name="portionReader">Source to read response from.</param>
		/// <returns>Received response.</returns>
		public Connector.Response ReadResponse(IResponseReader portionReader)
		{
			var logger = Infrastructure.Logger.GetLogger();
			// read type
			var response = new Connector.Response();
			var type = portionReader.Read(Separator);
			logger.Write(MessageType.TraceDetailed, "Detected response of type \"{0}\"", type);
			switch(type)
			{
				case "RESPLS":
					response.CommandType = Connector.CommandType.SendToLSM;
					break;
				case "RESPDV":
					response.CommandType = Connector.CommandType.SendToDevice;
					break;
				default:
					throw new ApplicationException(string.Format("Unknown response type \"{0}\" received.", type));
			}
			// read length
			var lengthComposite = portionReader.Read(Separator);
			logger.Write(MessageType.TraceDetailed, "Detected length specifier \"{0}\"", lengthComposite);
			// Takes the text after '='; for example, "LENGTH=00000012" gives 12. A field without
			// '=' throws IndexOutOfRangeException, and non-digits throw FormatException.
			var length = Convert.ToUInt32 (lengthComposite.Split (ValueSeparator)[1]);
			var command = portionReader.Read(Separator);
			// read rest of the message
			response.Payload = portionReader.ReadAvailable();
			logger.Write(MessageType.TraceVerbose, "Detected reponse for command type {0} and command \"{1}\" with payload \"{2}\".", 
				response.CommandType, command, response.Payload);
			// Only a length of zero counts as an error; the value is never compared with the
			// actual payload length.
			if(length != 0)
				return response;
			throw new ApplicationException(string.Format("Error message \"{0}\" detected for command \"{1}\".", response.Payload, command));
		}
	}
}
