/*
 * Exercises the command connectors over loopback TCP sockets, with the test playing the partner.
 * StartWithPartner brings up a listening connector and connects to it. Exchange then runs one
 * connector call on a worker task while the test reads the request text, writes a canned reply and
 * collects the call's result. The assertions pin the wire format: SENDDV or RESPDV, a LENGTH
 * field, the command name, then semicolon-separated fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraraTo.VNServer.CNServerConnector.Connector;
using Xunit;

namespace VNServer.Tests
{
    public class CNServerConnectorTests
    {
        /// <summary>
        /// Starts the connector, which listens for its partner, and connects to it as the partner.
        /// </summary>
        private static CommandCommNodeServerConnector StartWithPartner(out NetworkStream partner)
        {
            var port = TestFiles.FreePort();
            var connector = new CommandCommNodeServerConnector(port);
            // Start runs on a worker because it returns only once a partner has connected. The
            // loop below connects as that partner, retrying every 50 ms until the listener is up.
            var start = Task.Run(connector.Start);
            var client = new TcpClient();
            while (true)
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            start.Wait();
            Assert.True(connector.ConnectionEstablished);
            partner = client.GetStream();
            // With the timeout, a connector that sends nothing makes the test's Read throw instead
            // of hanging.
            partner.ReadTimeout = 10000;
            return connector;
        }

        /// <summary>
        /// Runs a connector call, plays the partner's side of it and returns the request received.
        /// </summary>
        private static string Exchange<T>(NetworkStream partner, Func<T> call, string reply, out T result)
        {
            // The call blocks until the reply arrives, so it runs on a worker while this thread
            // answers. The request is expected to arrive whole in one Read of at most 4096 bytes.
            var task = Task.Run(call);
            var buffer = new byte[4096];
            var request = Encoding.ASCII.GetString(buffer, 0, partner.Read(buffer, 0, buffer.Length));
            var replyBytes = Encoding.ASCII.GetBytes(reply);
            partner.Write(replyBytes, 0, replyBytes.Length);
            // GetResult rethrows the call's own exception rather than an AggregateException, so
            // tests can assert on ApplicationException directly.
            result = task.GetAwaiter().GetResult();
            return request;
        }

        [Fact]
        public void CommandConnector_WritesInTheProtocolFormat_AndReadsWithoutTrailerCutToTheLengthAsked()
        {
            using (var connector = StartWithPartner(out var partner))
            {
                var request = Exchange(partner, () => { connector.Write(7, "AABB", "0102", 3); return 0; }, "RESPDV;LENGTH=00000002;SENDPACKET;OK", out _);
                // LENGTH is the decimal count of characters after the command name:
                // PHI=7;DATALEN=6;DATA=03000102AABB has 33. DATALEN counts bytes, 12 hex digits
                // being 6, and the header 0102 precedes the data AABB.
                Assert.Equal("SENDDV;LENGTH=00000033;SENDPACKET;PHI=7;DATALEN=6;DATA=03000102AABB", request);

                // The body 112233445566ABCDEABCDE loses the trailer ABCDEABCDE, leaving
                // 112233445566, then is cut to the 4 bytes asked: 11223344. A body holding only
                // 1122 before the trailer comes back as it is.
                request = Exchange(partner, () => connector.Read(7, 1, 4), "RESPDV;LENGTH=00000022;READPACKET;112233445566ABCDEABCDE", out var read);
                Assert.Equal("SENDDV;LENGTH=00000023;READPACKET;PHI=7;INDEX=1;RESPLEN=4", request);
                Assert.Equal("11223344", read);
                Exchange(partner, () => connector.Read(7, 1, 4), "RESPDV;LENGTH=00000014;READPACKET;1122ABCDEABCDE", out read);
                Assert.Equal("1122", read);
            }
        }

        [Fact]
        public void CommandConnector_ReadPublic_AsksThirtyTwoBytesForPagesZeroAndOne_AndOneHundredTwentyEightAbove()
        {
            using (var connector = StartWithPartner(out var partner))
            {
                var request = Exchange(partner, () => connector.ReadPublic(9, 1), "RESPDV;LENGTH=00000004;READPUBLIC;A1B2", out var read);
                Assert.Equal("SENDDV;LENGTH=00000023;READPUBLIC;PHI=9;PAGE=1;RESPLEN=32", request);
                Assert.Equal("A1B2", read);

                request = Exchange(partner, () => connector.ReadPublic(9, 2), "RESPDV;LENGTH=00000004;READPUBLIC;A1B2", out read);
                Assert.EndsWith(";PAGE=2;RESPLEN=128", request);
            }
        }

        [Fact]
        public void PartnerConnector_StartedAsClient_ConnectsToItsListeningPartner()
        {
            var port = TestFiles.FreePort();
            var partner = new TcpListener(IPAddress.Loopback, port);
            partner.Start();
            try
            {
                using (var connector = new CommandPartnerConnector())
                {
                    // With false, the connector connects out to the port, so the listener must
                    // already be running. The finally block stops it even when the assertion
                    // fails.
                    connector.Start(false, port);
                    Assert.True(connector.ConnectionEstablished);
                }
            }
            finally
            {
                partner.Stop();
            }
        }

        [Fact]
        public void CommandConnector_ErrorReplyAndUnknownReplyType_Throw()
        {
            using (var connector = StartWithPartner(out var partner))
            {
                // A reply with LENGTH=00000000 and a text surfaces as ApplicationException
                // carrying that text. A reply type other than RESPDV is rejected, naming the type.
                var error = Assert.Throws<ApplicationException>(() =>
                    Exchange(partner, () => connector.Read(7, 1, 4), "RESPDV;LENGTH=00000000;READPACKET;no such gateway", out _));
                Assert.Contains("no such gateway", error.Message);

                var unknown = Assert.Throws<ApplicationException>(() =>
                    Exchange(partner, () => connector.Read(7, 1, 4), "RESPXX;LENGTH=00000004;READPACKET;1234", out _));
                Assert.Contains("Unknown response type \"RESPXX\"", unknown.Message);
            }
        }
    }
}
