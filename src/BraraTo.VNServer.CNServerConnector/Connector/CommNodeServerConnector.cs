/*
 * Defines a base connector whose ReadPublic, Write, Read and GetEas delegate the transport work to
 * abstract Do* methods. When a call fails, the base logs the exception with the phi and rethrows
 * it. Three connectors build on it: WavenetCommNodeServerConnector converts strings to bytes for a
 * WavenetConnector, and CommandCommNodeServerConnector formats text commands for a
 * CommandPartnerConnector on a TCP port. DummyCommNodeServerConnector accepts writes and throws on
 * reads. The strings are treated as two characters per byte, as shown by the 2 × responseLength
 * and Length / 2 arithmetic. Start must run before any transfer, and Dispose releases the
 * transport.
 */
using System;
using BraraTo.VNServer.Utilities.Helpers;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
	/// <summary>
	/// Base class for CN server connectors.
	/// </summary>
	public abstract class CommNodeServerConnectorBase : ICommNodeServerConnector
	{
	    protected const int SIZEOF_EL_SEC = 5;
		
        /// <summary>
        /// Returns whether connection to application has been established (or at least initiated).
        /// </summary>
        public abstract bool ConnectionEstablished { get; }

		/// <summary>
		/// Starts the application which connects to the devices.
		/// </summary>
		public abstract void Start();
		
	    /// <summary>
	    /// Disposes resources.
	    /// </summary>
	    protected abstract void DisposeInternalResources();

        /// <summary>
        /// Actual implementation of read public.
        /// </summary>
        /// <param name="phi">Partner handle id.</param>
        /// <param name="page">Page index to read.</param>
        /// <param name="responseLegth">Expected response length.</param>
	    protected abstract string DoReadPublic(int phi, int page, int responseLegth);

        /// <summary>
        /// Actual implementation of write.
        /// </summary>
        /// <param name="phi">Partner handle id.</param>
        /// <param name="payload">Payload.</param>
        /// <param name="header">HEAS.</param>
        /// <param name="writeSlowTimeoutMs">Slow write timeout in ms.</param>
	    protected abstract void DoWrite(int phi, string payload, string header, int writeSlowTimeoutMs);

        /// <summary>
        /// Actual implementation of read.
        /// </summary>
        /// <param name="phi">Partner handle id.</param>
        /// <param name="index">Index to read (page).</param>
        /// <param name="responseLength">Response length.</param>
	    protected abstract string DoRead(int phi, int index, int responseLength);


        /// <summary>
        /// Returns the signature reply for the given dataset, header and payload strings;
        /// implementations either return it as a string or throw.
        /// </summary>
        protected abstract string DoGetEas(int phi, int dataset, string hEAS, string payload);


        /// <summary>
        /// Reads public data from the device identified by the partner handle id <paramref name="phi"/>.
        /// </summary>
        /// <param name="phi">Partner handle id.</param>
        /// <param name="page">Page index to read from.</param>
        /// <returns>Response from device.</returns>
        public string ReadPublic(int phi, int page)
        {
            var logger = Infrastructure.Logger.GetLogger();
            try
            {
                // Pages 2 and above expect 128 bytes (0x80), while pages 0 and 1, and negative
                // values, expect 32 bytes (0x20); for example, page 3 requests 128 bytes.
                var responseLegth = page >= 0x02 ? 0x80 : 0x20; //für AP2 (NF-XPSLAM) muss hier die AP2 Antwort (128 Bytes += 0x80) für die abgefragte AP2 von den ersten 8Bytes geliefert werden, ansonsten die AP1 Antwort (32 Bytes -> 0x20)
                return DoReadPublic(phi, page, responseLegth);
            }
            catch(Exception e)
            {
                logger.Write(MessageType.TraceMajor, "Transmission error for gateway {0} ({1})", phi, e.Message);
                // A bare throw keeps the original exception and stack trace; logging is the only
                // thing added on failure.
                throw;
            }
        }

		/// <summary>
		/// Writes data to the device identified by the partner handle id <paramref name="phi"/>.
		/// </summary>
		/// <param name="phi">Partner handle id.</param>
		/// <param name="header">HEAS to send.</param>
        /// <param name="payload">Payload to send.</param>
        /// <param name="writeSlowTimeoutMs">Slow write timeout in ms.</param>
		public void Write(int phi, string payload, string header, int writeSlowTimeoutMs)
		{
			var logger = Infrastructure.Logger.GetLogger();
			try
			{
			    // The attempt is logged before the transfer, so it shows up even when DoWrite
			    // throws.
			    logger.Write(MessageType.TraceMajor, "*** Transmission for gateway phi={0}, payload={1}, header={2}, writeSlowTimeoutMs={3}", phi, payload, header, writeSlowTimeoutMs);
				DoWrite(phi, payload, header, writeSlowTimeoutMs);
			}
			catch(Exception e)
			{
				logger.Write(MessageType.TraceMajor, "Transmission error for gateway {0} ({1})", phi, e.Message);
				throw;
			}
		}

		/// <summary>
		/// Retrieves data from the device identified by the partner handle id <paramref name="phi"/>.
		/// </summary>
		/// <param name="phi">Partner handle id.</param>
		/// <param name="index">Index to read from.</param>
		/// <param name="responseLength">Length in bytes of expected response.</param>
		/// <returns>Response from device.</returns>
		public string Read(int phi, int index, int responseLength)
		{
			var logger = Infrastructure.Logger.GetLogger();
			try
			{
				var tmpresult = DoRead(phi, index, responseLength);
				// Drops the last 10 characters. A response shorter than 10 characters makes
				// Substring throw, and that exception is logged and rethrown below.
				var result = tmpresult.Substring(0, tmpresult.Length - 10); //remove the last five bytes from the response (these correspond to the EL-Sec key SEC(Opt))
				// Caps the result at two characters per expected byte; for example, with a
				// responseLength of 32, a 90-character response trims to 80 and is then cut to 64.
				result = (result.Length > 2*responseLength) ? result.Substring(0, 2*responseLength) : result;
				return result;
			}
			catch(Exception e)
			{
				logger.Write(MessageType.TraceMajor, "Transmission error for gateway {0} ({1})", phi, e.Message);
				throw;
			}
		}

        public string GetEas(int phi, int dataset, string hEAS, string payload)
        {
            var logger = Infrastructure.Logger.GetLogger();
            try
            {
                // No conversion or trimming is applied; the reply comes back exactly as the
                // subclass produced it.
                return DoGetEas(phi, dataset, hEAS, payload);
            }
            catch(Exception e)
            {
                logger.Write(MessageType.TraceMajor, "Transmission error for gateway {0} ({1})", phi, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Disposes connection to application.
        /// </summary>
        public void Dispose()
		{
			// The base holds no resources of its own, so disposing is left entirely to the
			// subclass.
			DisposeInternalResources();
		}
	}

	/// <summary>
	/// Connector for connecting to CN server application via Wavenet interface.
	/// </summary>
	public class WavenetCommNodeServerConnector : CommNodeServerConnectorBase
	{
        /// <summary>
        /// Each instance creates and owns its own WavenetConnector, which is released in
        /// DisposeInternalResources.
        /// </summary>
        private readonly IWavenetConnector _internalConnector = new WavenetConnector();
        /// <summary>
        /// Becomes true only after Connect returns without throwing, and is cleared on dispose.
        /// </summary>
        private bool _connectionEstablished;

	    public override bool ConnectionEstablished
	    {
	        get { return _connectionEstablished; }
	    }

	    protected override string DoReadPublic(int phi, int page, int responseLength)
	    {
            throw new ApplicationException("Read Public via Wavenet ist not yet supported.");
	    }

        protected override void DoWrite(int phi, string payload, string header, int writeSlowTimeoutMs)
        {
            // Data format for wavenet must be: [Slow Write Timeout] [k] [Header] [Payload]
            var data = new System.Collections.Generic.List<byte>();
            // Values from 0 to 255 fit the single byte; the cast keeps only the low eight bits of
            // larger values.
            data.Add((byte)writeSlowTimeoutMs); // Slow write timeout (mainly ignored)
            data.Add(0); // K (mostly outdated)
		    // The header bytes precede the payload bytes. Together with the two leading bytes, the
		    // whole array must fit WavenetConnector's 150-byte buffer, so header plus payload may
		    // be at most 148 bytes.
		    data.AddRange(BytesStringConverter.StringToBytes(header));
            data.AddRange(BytesStringConverter.StringToBytes(payload));
            _internalConnector.Write(phi, data.ToArray());
        }

        protected override string DoRead(int phi, int index, int responseLength)
        {
            // The bytes are converted back to a string so that the base Read can trim the result
            // by character count.
            return BytesStringConverter.BytesToString(_internalConnector.Read(phi, index, responseLength));
        }

		/// <summary>
		/// Starts the application which connects to the devices.
		/// </summary>
		public override void Start()
		{
			// If Connect throws, the flag stays false and the exception reaches the caller.
			_internalConnector.Connect();
		    _connectionEstablished = true;
		}

        /// <summary>
        /// Disposes resources.
        /// </summary>
        protected override void DisposeInternalResources()
        {
            // The flag is cleared before the native resources are released.
            _connectionEstablished = false;
            _internalConnector.Dispose();
        }

	    protected override string DoGetEas(int phi, int dataset, string hEAS, string payload)
	    {
            // The header and payload strings become byte arrays for the native signing call, and
            // the reply bytes become a string again.
            return BytesStringConverter.BytesToString(
                _internalConnector.GetEas(
                    phi, 
                    dataset, 
                    BytesStringConverter.StringToBytes(hEAS), 
                    BytesStringConverter.StringToBytes(payload))
                    );
	    }
	}

	/// <summary>
	/// Dummy connector for testing.
	/// </summary>
	public class DummyCommNodeServerConnector : CommNodeServerConnectorBase
	{
		/// <summary>
		/// Start and dispose do nothing, writes are accepted and dropped, ConnectionEstablished is
		/// always true, and every read or signature request throws.
		/// </summary>
		public override void Start()
		{
		}

        protected override void DisposeInternalResources()
        {
        }

        protected override string DoReadPublic(int phi, int page, int responseLegth)
        {
            throw new NotImplementedException("Dummy connector doesnґt return any data.");
        }

        protected override void DoWrite(int phi, string payload, string header, int writeSlowTimeoutMs)
        {
        }

        protected override string DoRead(int phi, int index, int responseLength)
        {
            throw new NotImplementedException("Dummy connector doesnґt return any data.");
        }

        public override bool ConnectionEstablished
        {
            get { return true; }
        }

        protected override string DoGetEas(int phi, int dataset, string hEAS, string payload)
        {
            throw new NotImplementedException();
        }
	}

	/// <summary>
	/// Connector for connecting to CN server application via command interface.
	/// </summary>
	public class CommandCommNodeServerConnector : CommNodeServerConnectorBase
	{
		/// <summary>
		/// Each instance creates and owns its own CommandPartnerConnector, which is disposed with
		/// it.
		/// </summary>
		private readonly ICommandPartnerConnector _internalConnector = new CommandPartnerConnector();
		/// <summary>
		/// Stored at construction and used only when Start opens the connection.
		/// </summary>
		private readonly short _port;

		/// <summary>
		/// Creates instance.
		/// </summary>
		/// <param name="port">TCP port to connect to.</param>
		public CommandCommNodeServerConnector(Int16 port)
		{
			_port = port;
		}

	    public override bool ConnectionEstablished
	    {
	        get { return _internalConnector.ConnectionEstablished; }
	    }

	    /// <summary>
		/// Starts the application which connects to the devices.
		/// </summary>
		public override void Start()
		{
            // Passing true asks for server mode, so Start listens on the port for the partner
            // application to connect.
            _internalConnector.Start(true, _port);
		}

	    protected override string DoReadPublic(int phi, int page, int responseLength)
	    {
            // For example, phi 7, page 2 and 128 bytes give the contents
            // "PHI=7;PAGE=2;RESPLEN=128".
            var command = new Command
						{
							CommandType = CommandType.SendToDevice,
							CommandSubtype = CommandSubtype.ReadPublic,
							Contents = string.Format("PHI={0};PAGE={1};RESPLEN={2}", phi, page, responseLength)
						};
			var response = _internalConnector.Send(command);
            // The payload is everything received after the command field of the reply; the base
            // ReadPublic returns it untrimmed.
            return response.Payload;
	    }

        protected override void DoWrite(int phi, string payload, string header, int writeSlowTimeoutMs)
        {
            // Data format for this connector: [Slow Write Timeout] [k] [header] [user data]
            payload = string.Format("{0:X2}00{1}{2}", writeSlowTimeoutMs, header, payload); // Slow write timeout, k zero
            var command = new Command
            {
                CommandType = CommandType.SendToDevice,
                CommandSubtype = CommandSubtype.SendPacket,
                Contents = string.Format("PHI={0};DATALEN={1};DATA={2}", phi, payload.Length / 2, payload)
            };
            // The reply is discarded, but an error reply still throws from the response parser.
            _internalConnector.Send(command);
        }

		protected override string DoRead(int phi, int index, int responseLength)
		{
			var command = new Command
			              	{
			              		CommandType = CommandType.SendToDevice,
			              		CommandSubtype = CommandSubtype.ReadPacket,
			              		Contents = string.Format("PHI={0};INDEX={1};RESPLEN={2}", phi, index, responseLength)
			              	};
			// Send blocks until a reply has been parsed, and error replies surface as
			// ApplicationException.
			var response = _internalConnector.Send(command);
		    return response.Payload;
		}

        protected override string DoGetEas(int phi, int dataset, string hEAS, string payload)
        {
            throw new NotImplementedException();
        }

		/// <summary>
		/// Disposes resources.
		/// </summary>
		protected override void DisposeInternalResources()
		{
            _internalConnector.Dispose();
		}
	}
}
