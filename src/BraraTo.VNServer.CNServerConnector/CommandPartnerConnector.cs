/*
 * Runs a request/response exchange over a NetworkPartnerProvider. Send discards any leftover
 * received text, builds the request with CommandStringBuilder, writes it, and then lets
 * ResponseParser pull the reply back through this object's own IResponseReader methods. Read
 * collects characters one at a time up to a separator, and ReadAvailable drains whatever is
 * already buffered. Requests and replies share one stream with no correlation, so calls to Send
 * must not overlap.
 */
using System;
using System.Text;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.CNServerConnector
{
	#region Interfaces

	/// <summary>
	/// Interface for reading string portions from source.
	/// </summary>
	public interface IResponseReader
	{
		/// <summary>
		/// Reads characters from source until separator char is detected.
		/// </summary>
		/// <param name="separator">Separator character source is to be read until.</param>
		/// <returns>Read portion (separator char not included).</returns>
		string Read(char separator);

		/// <summary>
		/// Reads all available characters from connector.
		/// </summary>
		/// <returns>Available characters.</returns>
		string ReadAvailable();
	}

	#endregion
}

namespace BraraTo.VNServer.CNServerConnector.Connector
{
	#region Classes

	/// <summary>
	/// Connector for communicating with CN server via TCP commands.
	/// </summary>
	public class CommandPartnerConnector : ICommandPartnerConnector, IDisposable, IResponseReader
	{
		/// <summary>
		/// The single TCP connection that carries both requests and replies; it is disposed with
		/// this object.
		/// </summary>
		private readonly NetworkPartnerProvider _provider = new NetworkPartnerProvider();
		private readonly CommandStringBuilder _commandStringBuilder = new CommandStringBuilder();
		private readonly ResponseParser _reponseParser = new ResponseParser();

		/// <summary>
		/// Returns whether connection is established.
		/// </summary>
		public bool ConnectionEstablished
		{
			get { return _provider.ConnectionEstablished; }
		}

		/// <summary>
		/// Starts connection.
		/// </summary>
		/// <param name="asServer">Is to connect in client or server mode.</param>
		/// <param name="port">Port to connect on.</param>
		public void Start(bool asServer, short port)
		{
            _provider.Start(asServer, port);
		}

		/// <summary>
		/// Sends a command via contained TCP connection.
		/// </summary>
		/// <param name="command">Command to send.</param>
		/// <returns>Received response.</returns>
		public Response Send(Command command)
		{
			// Clearing stale input first keeps a late reply to an earlier request from being
			// parsed as the answer to this one.
			SkipUnreadReceivedData();
			var messageText = _commandStringBuilder.BuildMessage(command);
			_provider.Send(messageText);
			// wait for response (timeout?)
			return _reponseParser.ReadResponse(this);
		}

		/// <summary>
		/// Reads characters from source until separator char is detected.
		/// </summary>
		/// <param name="separator">Separator character source is to be read until.</param>
		/// <returns>Read portion (separator char not included).</returns>
		public string Read(char separator)
		{
			var builder = new StringBuilder();
			while(true)
			{
				// Reads one character at a time, so nothing past the separator is consumed.
				// ReadWaiting blocks until data arrives or throws TimeoutException, and an empty
				// result just loops back into another wait.
				var readText = _provider.ReadWaiting(1);
				if(readText.Length <= 0)
					continue;
				// The separator is consumed but not added to the result.
				if(readText[0] == separator)
					break;
				builder.Append(readText[0]);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Reads all available characters from connector.
		/// </summary>
		/// <returns>Available characters.</returns>
		public string ReadAvailable()
		{
			return _provider.ReadAvailable();
		}

		/// <summary>
		/// Disposes resources.
		/// </summary>
		public void Dispose()
		{
			DisposeInternalResources();
		}

		private void SkipUnreadReceivedData()
		{
			var logger = Infrastructure.Logger.GetLogger();
			try
			{
				// Any exception while draining is swallowed, including the one raised when no
				// stream exists yet.
				var unreadData = _provider.ReadAvailable();
				if(unreadData.Length > 0)
					logger.Write(MessageType.TraceDetailed, "Data received from the partner have been ignored: \"{0}\"",
					             unreadData);
			}
			catch 
			{
				// ignore as we "skip" it anyway...
			}
		}

		private void DisposeInternalResources()
		{
			_provider.Dispose();
		}
	}

	#endregion
}
