/*
 * Exercises StackConnector's credential transfer and upstream reading through a recording
 * IVNServerCallbacks implementation that the constructor installs in the static CallbackRegistry,
 * so every connector call in a test lands on that object. Credential messages are built with the
 * connector's own change-request methods, sent to one gateway, and checked against the recorded
 * writes for packet headers, size limit, list allocations and order. One test makes a chosen write
 * throw to check that the exception carries the unsent data and that SendUpdateDataToGateway
 * resends it. Another test feeds canned read records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraraTo.DeviceStack;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.SVStackConnector.Connector;
using Xunit;
using AccessingGatewayFailedException = BraraTo.VNServer.SVStackConnector.Connector.AccessingGatewayFailedException;

namespace VNServer.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so they never swap the shared static
    /// CallbackRegistry.VNServerCallbacks under each other.
    /// </summary>
    [Collection("SVStack")]
    public class StackConnectorTests
    {
        /// <summary>
        /// Read looks records up by this key, so GatewayPhi + 1 has no entry and Read throws
        /// KeyNotFoundException, which the last test expects the connector to turn into
        /// AccessingGatewayFailedException.
        /// </summary>
        private const int GatewayPhi = 0x12345;

        private class FakeGateways : IVNServerCallbacks
        {
            /// <summary>
            /// Kept in call order; note that Write receives payload before header but stores them
            /// as (Header, Payload).
            /// </summary>
            public readonly List<(int Phi, string Header, string Payload)> Writes = new List<(int, string, string)>();
            public readonly Dictionary<int, string[]> Records = new Dictionary<int, string[]>();
            public int FailingWrite;
            public bool Succeeded;

            public void Write(int phi, string payload, string hEAS, int writeSlowTimeout_ms)
            {
                // FailingWrite is 1-based: with 2, the first write is recorded and the second
                // throws before being recorded; 0 never matches because Count + 1 is at least 1.
                if (Writes.Count + 1 == FailingWrite) throw new IOException("no answer");
                Writes.Add((phi, hEAS, payload));
            }

            public string Read(int phi, int readIndex, int responseLength)
            {
                var records = Records[phi];
                // Past the last record an empty string comes back, which ends the upstream read
                // after the two canned records.
                return readIndex < records.Length ? records[readIndex] : "";
            }

            public bool SendMessageAndCheckForAbortion(int messageTypeId, int messageId, string descriptionFormat, int nestingLevel, IEnumerable<string> argDescriptions, IEnumerable<object> args)
            {
                return false;
            }

            public void TransmitDatablockStarted(int phi, int phiExtension, int dataset) { }
            public void TransmitDatablockProgressed(int current, int total, int phi, int phiExtension, int dataset) { }
            /// <summary>
            /// The only member that sets Succeeded, which the first test checks after a send.
            /// </summary>
            public void TransmitDatablockSucceeded(int phi, int phiExtension, int dataset) { Succeeded = true; }
            /// <summary>
            /// The members below throw, so any call the tested paths should not make fails the
            /// test.
            /// </summary>
            public string ReadPublic(int phi, int page) { throw new NotSupportedException(); }
            public string GetEas(int phi, int dataset, string hEAS, string payload) { throw new NotSupportedException(); }
            public string WriteRead(int phi, string payload, int Timeout_ms) { throw new NotSupportedException(); }
            public string GetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset) { throw new NotSupportedException(); }
            public void SetDeviceData(int phi, int phiExtension, int deviceTypeAsInt, int dataset, int version, int progMem, string dataString) { throw new NotSupportedException(); }
            public int GetMasterDeviceClass(int phi) { throw new NotSupportedException(); }
            public int GetMasterPhi(int phi) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// xUnit builds a new class instance per test, so each test starts with a fresh connector,
        /// empty Writes and Records, and FailingWrite 0.
        /// </summary>
        private readonly StackConnector _connector = new StackConnector();
        private readonly FakeGateways _gateways = new FakeGateways();

        public StackConnectorTests()
        {
            CallbackRegistry.VNServerCallbacks = _gateways;
        }

        /// <summary>
        /// Credential messages as the export builds them: data portions, each wrapped into a message.
        /// </summary>
        private Dictionary<int, CredentialMessagesEnvelope> CredentialMessages(params int[] credentialIds)
        {
            // Dictionary key and CredentialId are the same id; each message's Id is its portion
            // index, starting at 0.
            return credentialIds.ToDictionary(id => id, id => new CredentialMessagesEnvelope
            {
                Messages = _connector.CreateChangeRequestCredentialData(1000 + id, 0, DeviceType.Transponder, 0,
                        Enumerable.Range(1, 20), new int[0], 0, -1, -1, new DateTime(2024, 1, 1), new DateTime(2025, 1, 1), 0, false)
                    .Select((portion, i) => new CredentialMessage
                    {
                        Id = i, CredentialId = id,
                        Contents = _connector.CreateChangeRequestCredentialDataMessage(DeviceType.Transponder, portion)
                    }).ToList()
            });
        }

        private IDictionary<int, CredentialMessagesEnvelope> Send(Dictionary<int, CredentialMessagesEnvelope> messages, params CredentialDataListItemMemoryAllocation[] current)
        {
            // The last argument makes message ids id + 100, which the first test finds in each
            // returned allocation.
            return _connector.SendCredentialMessagesToGateway(GatewayPhi, messages, current, id => id + 100);
        }

        [Fact]
        public void CredentialMessages_AreWrittenInPackets_AndComeBackWithTheirListAllocation()
        {
            // Five credentials give more data than one packet holds, so several writes follow.
            var messages = CredentialMessages(1, 2, 3, 4, 5);

            var accepted = Send(messages);

            Assert.True(_gateways.Writes.Count > 1 && _gateways.Succeeded);
            // 2 * 148 hex characters is 148 bytes per packet, header included.
            Assert.All(_gateways.Writes, write => Assert.True(write.Phi == GatewayPhi && (write.Header + write.Payload).Length <= 2 * 148));
            // Header is "01" plus packet number and packet count as four hex digits each, e.g.
            // with 3 packets: "0100010003", "0100020003", "0100030003".
            Assert.Equal(Enumerable.Range(1, _gateways.Writes.Count).Select(n => string.Format("01{0:X4}{1:X4}", n, _gateways.Writes.Count)),
                _gateways.Writes.Select(write => write.Header));
            string written = string.Concat(_gateways.Writes.Select(write => write.Payload));
            int listObjectId = _connector.GetCredentialDataListObjectId(GatewayPhi, "device data");
            // Allocations sit back to back in key order: a credential of 60 hex characters takes
            // Bytes 30, so the next one starts at Offset 30.
            int offset = 0;
            foreach (int id in messages.Keys)
            {
                var item = accepted[id].CredentialDataListItem;
                var parts = messages[id].Messages.Select(message => message.Contents).ToList();
                string contents = string.Concat(parts);
                Assert.True(parts.Count > 1);
                Assert.Equal(parts, accepted[id].Messages.Select(message => message.Contents));
                Assert.Equal((listObjectId, id, id + 100, offset, contents.Length / 2),
                    (item.ListObjectId, item.CredentialId, item.MessageId, item.Offset, item.Bytes));
                Assert.Contains(contents, written);
                offset += item.Bytes;
            }
        }

        [Fact]
        public void FullListMemory_LeavesTheMessageThatDoesNotFitWithoutAllocation()
        {
            int listObjectId = _connector.GetCredentialDataListObjectId(GatewayPhi, "device data");
            // Credential 7 holds bytes 0 to 100 and credential 8 holds 200 to the end of list
            // memory, leaving a 100-byte gap that credential 1 fills at offset 100, while
            // credential 2 no longer fits.
            var accepted = Send(CredentialMessages(1, 2),
                new CredentialDataListItemMemoryAllocation { ListObjectId = listObjectId, CredentialId = 7, Offset = 0, Bytes = 100 },
                new CredentialDataListItemMemoryAllocation { ListObjectId = listObjectId, CredentialId = 8, Offset = 200, Bytes = UpdateGatewayDataBlock.CredentialDataListMemorySize - 200 });

            Assert.Equal(new[] { 1 }, accepted.Keys);
            Assert.Equal(100, accepted[1].CredentialDataListItem.Offset);
        }

        [Fact]
        public void FailedWrite_ThrowsWithThePendingData_WhichARetrySends()
        {
            // A send without failure records the full payload stream for comparison.
            Send(CredentialMessages(1, 2, 3, 4, 5));
            string allData = string.Concat(_gateways.Writes.Select(write => write.Payload));
            _gateways.Writes.Clear();
            _gateways.FailingWrite = 2;

            var x = Assert.Throws<AccessingGatewayFailedException>(() => Send(CredentialMessages(1, 2, 3, 4, 5)));

            // The one packet written plus the pending data rebuild the whole stream, so pending
            // data starts right after the last written packet.
            Assert.Equal(allData, Assert.Single(_gateways.Writes).Payload + x.PendingGatewayData);
            // All five credentials are still reported as accepted although only part of the data
            // reached the gateway.
            Assert.Equal(5, x.AcceptedCredentialMessages.Count);
            _gateways.Writes.Clear();
            _gateways.FailingWrite = 0;
            _connector.SendUpdateDataToGateway(GatewayPhi, x.PendingGatewayData);
            Assert.Equal(x.PendingGatewayData, string.Concat(_gateways.Writes.Select(write => write.Payload)));
        }

        [Fact]
        public void UpstreamMessages_AreReadUntilAnEmptyRecord_AndAFailedReadThrows()
        {
            // As the assertion below shows, each record splits into credential id (first four hex
            // digits, "0007" is 7), lock id ("000A" is 10) and the rest as raw data.
            _gateways.Records[GatewayPhi] = new[] { "0007000A100203", "0008000B20FFFF" };

            var messages = _connector.ReadGatewayUpstreamMessages(GatewayPhi).ToList();

            Assert.Equal(new[] { (GatewayPhi, 7, 10, "100203"), (GatewayPhi, 8, 11, "20FFFF") },
                messages.Select(m => (m.GatewayPhi, m.CredentialId, m.LockId, m.RawData)));
            Assert.Throws<AccessingGatewayFailedException>(() => _connector.ReadGatewayUpstreamMessages(GatewayPhi + 1));
        }
    }
}
