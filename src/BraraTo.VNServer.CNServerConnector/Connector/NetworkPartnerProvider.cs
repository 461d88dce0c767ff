using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
	/// <summary>
	/// Provider for TCP connection to/from application.
	/// </summary>
	public class NetworkPartnerProvider
	{
		/// <summary>
		/// The server-mode wait for a partner in Start.
		/// </summary>
		private const int CONNECT_AS_SERVER_TIMEOUT = 10 * 1000; // 10 sec.
		/// <summary>
		/// With the 10-second wait this gives 10000 / 100 + 1 = 101 polls, each sleeping 10000 /
		/// 101 = 99 ms.
		/// </summary>
		private const int CONNECT_AS_SERVER_POLL_PERIOD = 100; // 100 ms.
	    /// <summary>
	    /// Equals the 900 polls of 200 ms in ReadWaiting; it is used only in the timeout message.
	    /// </summary>
	    private const int READ_TIMEOUT = 180 * 1000; // 03 min.
		private const int TCP_CLIENT_RECEIVE_TIMEOUT = 30 * 1000; //30 seconds
		private const int TCP_CLIENT_SEND_TIMEOUT = 30 * 1000; //30 seconds

		private TcpClient _tcpClient;
		private NetworkStream _stream;


		/// <summary>
		/// Starts the connection.
		/// </summary>
		/// <param name="asServer">Port start shall open and wait for partner to connect.</param>
		/// <param name="port">PortAddress to open.</param>
		public void Start(bool asServer, short port)
		{
			var logger = Infrastructure.Logger.DefaultContextLogger;
			try
			{
				if (asServer)
				{
					logger.Write(MessageType.TraceVerbose, "Listening as a server on port {0}...", port);
					// A TimeoutException from WaitForPartner is caught below, which leaves
					// _tcpClient and _stream null so that ConnectionEstablished stays false;
					// socket errors still propagate.
					_tcpClient = WaitForPartner(port, CONNECT_AS_SERVER_TIMEOUT);
					logger.Write(MessageType.TraceVerbose, "A client has connected.", port);
				}
				else
				{
					logger.Write(MessageType.TraceVerbose, "Trying to connect as a client on port {0}...", port);
					_tcpClient = new TcpClient();
					_tcpClient.Connect("localhost", port);
					logger.Write(MessageType.TraceVerbose, "Connected as a client.", port);
				}
				// These socket timeouts bound blocking stream Read and Write calls, separately
				// from the polling wait in ReadWaiting.
				_tcpClient.ReceiveTimeout = TCP_CLIENT_RECEIVE_TIMEOUT;
				_tcpClient.SendTimeout = TCP_CLIENT_SEND_TIMEOUT;
				_stream = _tcpClient.GetStream();
			}
			catch (TimeoutException)
			{
				// this is acceptable when connecting as server: we'll try to connect on request...
			}
		}

		/// <summary>
		/// Returns whether connection has been established.
		/// </summary>
		public bool ConnectionEstablished
		{
			// TcpClient.Connected reflects the state as of the last socket operation, not a live
			// check of the partner.
			get { return _tcpClient != null && _tcpClient.Connected; }
		}

		/// <summary>
		/// Disposes resources.
		/// </summary>
		public void Dispose()
		{
			DisposeInternalResources();
		}

		/// <summary>
		/// Sends string to partner.
		/// </summary>
		/// <param name="stringToSend">String to send.</param>
		public void Send(string stringToSend)
		{ 
			Infrastructure.Logger.GetLogger().Write(MessageType.TraceVerbose, "Sending \"{0}\"", stringToSend);
			// ASCII encoding turns any character outside 0 to 127 into '?'.
			var bytes = Encoding.ASCII.GetBytes(stringToSend);
			_stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads string from partner. This method blocks until data is available
		/// or until <code>READ_TIMEOUT</code> (3 minutes) runs out.
		/// </summary>
		/// <param name="maxCharactersToRead">Maximum amount of characters to read.</param>
		/// <returns>String read from partner.</returns>
		/// <exception cref="TimeoutException">Thrown if no data is available within <code>READ_TIMEOUT</code> (3 minutes).</exception>
		public string ReadWaiting(int maxCharactersToRead)
		{
            // 900 polls of 200 ms give 180 s, matching READ_TIMEOUT.
            for (int i=0; i<900; i++)
		    {
                if (_stream.DataAvailable) break;
                Thread.Sleep (200);
		    }
            // Checked again after the loop, so data arriving during the last sleep still counts.
            if (!_stream.DataAvailable)
		        throw new TimeoutException (string.Format("Waiting for data to be read has timed out after {0} ms", READ_TIMEOUT));
			var bytesRead = new byte[maxCharactersToRead];
			// Read may return fewer bytes than requested, and only those are decoded; for example,
			// a request of 1000 with 12 bytes buffered returns a 12-character string.
			var count = _stream.Read(bytesRead, 0, bytesRead.Length);
			return Encoding.ASCII.GetString(bytesRead, 0, count);
		}

		/// <summary>
		/// Reads all available string from partner.
		/// </summary>
		/// <returns>Available string.</returns>
		public string ReadAvailable()
		{
			var result = new StringBuilder();
			// Returns an empty string at once when nothing is pending; otherwise it takes chunks
			// of up to 1000 characters until the buffer is empty.
			while (_stream.DataAvailable)
				result.Append(ReadWaiting(1000));
			return result.ToString();
		}

		private TcpClient WaitForPartner(int port, int timeout)
		{
			var listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
			try
			{
				listener.Start();
				var loopCount = timeout/CONNECT_AS_SERVER_POLL_PERIOD + 1;
				for (var i = 0; i < loopCount; i++)
				{
					Thread.Sleep(timeout / loopCount);
					// Polling Pending keeps AcceptTcpClient from blocking past the timeout.
					if (!listener.Pending()) continue;
					return listener.AcceptTcpClient();
				}
				throw new TimeoutException("The partner did not connect within the expected amount of time.");
			}
			finally
			{
				// The listener is stopped in every case; a client that was already accepted stays
				// open.
				listener.Stop();
			}
		}

        private void Disconnect()
		{
		    if (_stream != null)
		        _stream.Close();
		    if (_tcpClient != null)
		        _tcpClient.Close();
            DisposeInternalResources();
		}

        private void DisposeInternalResources()
        {
            // The null checks let Dispose run before Start or more than once.
            if (_stream != null)
                _stream.Dispose();
            if (_tcpClient != null)
                _tcpClient.Dispose();
            _stream = null;
            _tcpClient = null;
        }
	}
}
