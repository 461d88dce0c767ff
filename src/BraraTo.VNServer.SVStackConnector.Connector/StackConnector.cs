/*
 * Adapts server calls to the SVStack device stack. It turns domain values into stack types:
 * DeviceType becomes int, sequences become arrays, and allocation records become
 * CredentialDataListItemMemoryInfo. When the trace level is Detailed it logs call arguments and
 * results. It wraps the stack's AccessingGatewayFailedException in the connector's exception of
 * the same name, carrying the pending data along. Sending and estimating credential messages share
 * one routine that deactivates the gateway's credential data list, adds each credential's message
 * string, records the new allocations and reactivates the list. Sending then executes the data
 * block, while estimating only measures it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BraraTo.DeviceStack;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;

namespace BraraTo.VNServer.SVStackConnector.Connector
{
    /// <summary>
    /// Has no fields, so each method works only from its arguments and static SVStack and
    /// Infrastructure calls.
    /// </summary>
    public class StackConnector : IStackConnector
    {
        public string[] CreateChangeRequestCredentialData (
            int credentialPhi, int credentialPhiExtension, DeviceType credentialDeviceType, int dataset,
            IEnumerable <int> lockIdsToGrant, IEnumerable <int> lockIdsToRevoke, int tidG1,
            int timezoneGroupG1, int timezoneGroupG2, DateTime validFrom, DateTime validTo, int expirationDeltaHours,
            bool gatewayHasEapSizeBug
        )
        {
            // The grant and revoke ids are formatted only at Detailed trace, and in that case both
            // sequences are enumerated twice: here and again by ToArray below.
            if ( Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed )
            {
                var grants = new StringBuilder();
                grants.Append("{ ");
                foreach ( int id in lockIdsToGrant )
                    grants.AppendFormat("{0} ", id);
                grants.Append("}");

                var revokes = new StringBuilder();
                revokes.Append("{ ");
                foreach ( int id in lockIdsToRevoke )
                    revokes.AppendFormat("{0} ", id);
                revokes.Append("}");

                // The arguments follow the SVStack call order, not this method's parameter order.
                // The tripled braces around {7} and {8} print literal braces around validFrom and
                // validTo.
                Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                    "SVStack.CreateCredentialData( {0}, {1}, {2}, {3}, {4}, {5}, {6}, {{{7}}}, {{{8}}}, {9}, {10}, {11}, {12} )",
                    credentialPhi, credentialPhiExtension, (int)credentialDeviceType, dataset, grants, revokes,
                    timezoneGroupG2, validFrom, validTo, expirationDeltaHours, tidG1, timezoneGroupG1,
                    gatewayHasEapSizeBug);
            }

            // The stack takes timezoneGroupG2 before the dates and tidG1 and timezoneGroupG1 after
            // expirationDeltaHours. Reordering this method's parameters must keep this call
            // aligned. The result is an array of string parts.
            var result = SVStack.CreateCredentialData(
                credentialPhi, credentialPhiExtension, (int)credentialDeviceType, dataset,
                lockIdsToGrant.ToArray(), lockIdsToRevoke.ToArray(),
                timezoneGroupG2, validFrom, validTo, expirationDeltaHours, tidG1, timezoneGroupG1, gatewayHasEapSizeBug
            );

            if ( Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed )
            {
                var messageBytes = new StringBuilder();
                // Each returned part is written on its own line, in quotes, after the header that
                // reports the part count.
                foreach ( string bytes in result )
                    messageBytes.AppendFormat("{0}  \"{1}\"", Environment.NewLine, bytes);

                Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                    "(SVStack.CreateCredentialData) Created data for credential PHI {0} for GWs {1} EAP-Size bug, returned {2} part(s).{3}",
                    credentialPhi, gatewayHasEapSizeBug ? "with" : "without", result.Length, messageBytes.ToString());
            }

            return result;
        }

        public string CreateChangeRequestCredentialDataMessage ( DeviceType credentialDeviceType, string payload )
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(MessageType.TraceDetailed,
                "(SVStack.CreateCredentialDataMessage) Create data message for credential type {0} and data \"{1}\".",
                credentialDeviceType, payload);

            // The stack identifies the credential type by the enum's integer value.
            string message = SVStack.CreateCredentialDataMessage((int)credentialDeviceType, payload);

            logger.Write(MessageType.TraceDetailed,
                "(SVStack.CreateCredentialDataMessage) returned \"{0}\".",
                message);

            return message;
        }

        public IEnumerable <GatewayUpstreamMessage> ReadGatewayUpstreamMessages ( int gatewayPhi )
        {
            try
            {
                var logger = Infrastructure.Logger.GetLogger();

                logger.Write(MessageType.TraceDetailed,
                    "SVStack.ReadGatewayUpstreamMessages( {0} )",
                    gatewayPhi);

                // ToList reads the stack's sequence exactly once and inside the try. A gateway
                // failure raised during enumeration is therefore caught and wrapped, and the same
                // list is traced and returned.
                var messages = ( from nativeMessage in SVStack.ReadGatewayUpstreamMessages(gatewayPhi)
                                 select new GatewayUpstreamMessage
                                 {
                                     // Only these four fields are copied. Priority and OpCode,
                                     // which the trace reads, come from GatewayUpstreamMessage
                                     // itself.
                                     GatewayPhi   = nativeMessage.GatewayPhi,
                                     CredentialId = nativeMessage.CredentialId,
                                     LockId       = nativeMessage.LockId,
                                     RawData      = nativeMessage.RawData
                                 } ).ToList();

                if ( Infrastructure.Configuration.LoggerSettings.TraceLevel >= TraceLevel.Detailed )
                {
                    var sb = new StringBuilder();
                    foreach ( GatewayUpstreamMessage message in messages )
                        sb.AppendFormat("{0}  TID {1}, LID {2}, Prio {3}, Opcode {4}, Raw Data \"{5}\"",
                            Environment.NewLine, message.CredentialId, message.LockId,
                            message.Priority, message.OpCode, message.RawData);

                    // Index {1} is the message count and {0} the gateway PHI, matching the
                    // argument order gatewayPhi, count, details.
                    logger.Write(MessageType.TraceDetailed,
                        "(SVStack.ReadGatewayUpstreamMessages) Read {1} upstream message(s) for gateway PHI {0}.{2}",
                        gatewayPhi, messages.Count(), sb.ToString());
                }

                return messages;
            }
            catch ( BraraTo.DeviceStack.AccessingGatewayFailedException x )
            {
                // The stack's pending data moves into the connector exception. The last argument
                // is null because reading produces no credential results.
                throw new VNServer.SVStackConnector.Connector.AccessingGatewayFailedException("Reading upstream messages has failed.", x, x.PendingData, null);
            }
        }

        public void SendUpdateDataToGateway ( int gatewayPhi, string updateData )
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(MessageType.TraceDetailed,
                "(SVStack.GetUpdateGatewayDataBlock) Sending raw update data to gateway PHI {0}, data: \"{1}\".",
                gatewayPhi, updateData);

            try
            {
                // The using block disposes the data block even when LoadData or Execute throws,
                // before the catch below runs.
                using ( var dataBlock = SVStack.GetUpdateGatewayDataBlock(gatewayPhi) )
                {
                    dataBlock.LoadData(updateData);
                    dataBlock.Execute();
                }
            }
            catch ( BraraTo.DeviceStack.AccessingGatewayFailedException x )
            {
                // The pending data logged here is also handed to the caller inside the wrapped
                // exception.
                Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                    "(SVStack.GetUpdateGatewayDataBlock) Sending raw update data to gateway PHI {0} failed, buffering raw update data: \"{1}\".",
                    gatewayPhi, x.PendingData);
                throw new VNServer.SVStackConnector.Connector.AccessingGatewayFailedException("Sending update data has failed.", x, x.PendingData, null);
            }
        }

        public IDictionary <int, CredentialMessagesEnvelope> SendCredentialMessagesToGateway ( int gatewayPhi, IDictionary <int,CredentialMessagesEnvelope> credentialMessages, IEnumerable <CredentialDataListItemMemoryAllocation> currentCredentialDataListAllocation, Func <int,int> messageIdGenerator )
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(MessageType.TraceDetailed, "(SVStack.GetUpdateGatewayDataBlock) Sending credential messages to gateway PHI {0}.", gatewayPhi);

            // Declared outside the try so the catch can attach it. It stays null if filling fails.
            // If Execute fails, it holds the credentials that were placed into the block.
            IDictionary<int, CredentialMessagesEnvelope> result = null;
            try
            {
                using ( var dataBlock = SVStack.GetUpdateGatewayDataBlock(gatewayPhi) )
                {
                    result = FillDataBlockWithCredentialMessagesToBeSent(dataBlock, gatewayPhi, credentialMessages,
                        currentCredentialDataListAllocation, messageIdGenerator);

                    dataBlock.Execute();
                    return result;
                }
            }
            catch ( BraraTo.DeviceStack.AccessingGatewayFailedException x )
            {
                logger.Write(MessageType.TraceDetailed,
                    "(SVStack.GetUpdateGatewayDataBlock) Sending credential messages to gateway PHI {0} failed, buffering raw update data: \"{1}\".",
                    gatewayPhi, x.PendingData);
                throw new VNServer.SVStackConnector.Connector.AccessingGatewayFailedException("Sending credential messages has failed.", x, x.PendingData, result);
            }
        }

        /// <summary>
        /// Runs the same fill as sending but never executes the block. messageIdGenerator is still
        /// called once per credential, and gateway failures here are not wrapped.
        /// </summary>
        public int EstimateDataAmountForCredentialMessages ( int gatewayPhi, IDictionary <int, CredentialMessagesEnvelope> credentialMessages, IEnumerable <CredentialDataListItemMemoryAllocation> currentCredentialDataListAllocation, Func <int, int> messageIdGenerator )
        {
            var logger = Infrastructure.Logger.GetLogger();
            logger.Write(MessageType.TraceDetailed, "(SVStack.GetUpdateGatewayDataBlock) Estimating data amount for sending credential messages to gateway PHI {0}.", gatewayPhi);

            // The data block is disposed without Execute, so only its estimated size leaves this
            // method.
            using ( var dataBlock = SVStack.GetUpdateGatewayDataBlock(gatewayPhi) )
            {
                FillDataBlockWithCredentialMessagesToBeSent(dataBlock, gatewayPhi, credentialMessages,
                    currentCredentialDataListAllocation, messageIdGenerator);
                return dataBlock.EstimateDataAmount();
            }
        }

        private static IDictionary <int, CredentialMessagesEnvelope> FillDataBlockWithCredentialMessagesToBeSent ( UpdateGatewayDataBlock dataBlock, int gatewayPhi, ICollection <KeyValuePair <int, CredentialMessagesEnvelope>> credentialMessages, IEnumerable <CredentialDataListItemMemoryAllocation> currentCredentialDataListAllocation, Func <int, int> messageIdGenerator )
        {
            // Copies the allocations into a new list so additions made here do not touch the
            // caller's sequence. Each later credential sees both earlier and newly placed items.
            var allocationList = currentCredentialDataListAllocation.ToList();
            var result = new Dictionary <int, CredentialMessagesEnvelope>();
            LogCredentialMessagesToBePreparedForSending(gatewayPhi, credentialMessages, allocationList);

            // The list is deactivated before items are added and reactivated at the end with the
            // full allocation set.
            dataBlock.DeactivateCredentialDataList();
            foreach ( KeyValuePair <int, CredentialMessagesEnvelope> credentialMessage in credentialMessages )
            {
                int credentialId = credentialMessage.Key;
                // The id is generated before placement, so a credential that does not fit still
                // uses up one generated id.
                int messageId    = messageIdGenerator(credentialId);
                var message      = new StringBuilder();
                var messages     = new List <CredentialMessage>();

                // Parts are joined in order into one string for the stack. The original parts are
                // kept for the returned envelope.
                foreach ( CredentialMessage part in credentialMessage.Value.Messages )
                {
                    message.Append(part.Contents);
                    messages.Add(part);
                }

                // The allocations passed in include items added earlier in this loop, so the stack
                // places the new item around them.
                CredentialDataListItemMemoryInfo item =
                    dataBlock.AddCredentialMessageStringToCredentialDataList(
                        credentialId, messageId, message.ToString(), ConvertToStackAllocations(allocationList));

                // A null item means the stack found no room. The credential is skipped, with no
                // allocation recorded and no result entry. For example, if the second of three
                // credentials does not fit, the result holds only the first and third.
                if ( item == null )
                {
                    Infrastructure.Logger.GetLogger().Write(MessageType.TraceImportant,
                        "(SVStack.AddCredentialMessageStringToCredentialDataList) Failed of stack allocation, not enough space for gateway PHI {0} (CredentialId {1}, MessageId {2}).",
                        gatewayPhi, credentialId, messageId);
                    continue;
                }

                // Recording the allocation lets the next credentials and the final activation
                // account for this item.
                allocationList.Add(new CredentialDataListItemMemoryAllocation
                {
                    ListObjectId = item.ListObjectId, CredentialId = item.CredentialId,
                    Offset       = item.Offset, Bytes = item.Bytes
                });
                // Dataset and DeviceClass get fixed values here; the remaining fields come from
                // the stack's placement and the generated message id.
                var entry = new CredentialDataListItem
                {
                    GatewayPhi   = gatewayPhi, Dataset = 0, DeviceClass = -1,
                    ListObjectId = item.ListObjectId, CredentialId = item.CredentialId,
                    MessageId    = messageId, Offset = item.Offset, Bytes = item.Bytes
                };

                // Keys come from the input dictionary, so each credential is added at most once.
                result.Add(credentialId, new CredentialMessagesEnvelope
                {
                    CredentialDataListItem = entry,
                    Messages               = messages
                });
            }

            // Activation receives all allocations, both previously pending and newly placed,
            // sorted by ascending credential id.
            dataBlock.ActivateCredentialDataList(ConvertToStackAllocations(from alloc in allocationList orderby alloc.CredentialId select alloc));

            LogCredentialMessagesSuccessfullyPreparedForSending(gatewayPhi, result);
            return result;
        }

        private static void LogCredentialMessagesToBePreparedForSending(int gatewayPhi, ICollection<KeyValuePair<int, CredentialMessagesEnvelope>> credentialMessages, IEnumerable<CredentialDataListItemMemoryAllocation> allocationList )
        {
            // Returns before any counting when Detailed tracing is off.
            if ( Infrastructure.Configuration.LoggerSettings.TraceLevel < TraceLevel.Detailed ) return;

            var detailedMessages = new StringBuilder();
            foreach ( KeyValuePair<int, CredentialMessagesEnvelope> credentialMessage in credentialMessages )
            {
                int credentialId   = credentialMessage.Key;
                // Counts items for this credential already pending in the gateway before this
                // call. Two earlier allocations with CredentialId 7 would print "2 previous
                // credential data list item(s)" for ID 7.
                int allocatedCount = allocationList.Count(item => item.CredentialId == credentialId);
                detailedMessages.AppendFormat("{0}  ID {1}: {2} message(s){3}", Environment.NewLine,
                    credentialId, credentialMessage.Value.Messages.Count(),
                    allocatedCount > 0 ? string.Format(", {0} previous credential data list item(s) already pending in the gateway", allocatedCount) : string.Empty);
            }

            Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                "Attempting to prepare messages for {1} credential(s) to gateway PHI {0}.{2}",
                gatewayPhi, credentialMessages.Count, detailedMessages.ToString());
        }

        /// <summary>
        /// Receives only the credentials that got space, so its count can be lower than the
        /// attempted count.
        /// </summary>
        private static void LogCredentialMessagesSuccessfullyPreparedForSending ( int gatewayPhi, ICollection <KeyValuePair <int, CredentialMessagesEnvelope>> acceptedCredentialMessages )
        {
            // Skips building the summary unless Detailed tracing is on.
            if ( Infrastructure.Configuration.LoggerSettings.TraceLevel < TraceLevel.Detailed ) return;

            var detailedAccepted = new StringBuilder();
            foreach ( KeyValuePair <int, CredentialMessagesEnvelope> credentialMessage in acceptedCredentialMessages )
            {
                detailedAccepted.AppendFormat("{0}  ID {1}: {2} message(s)", Environment.NewLine,
                    credentialMessage.Key, credentialMessage.Value.Messages.Count());
            }

            Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                "Sucessfully prepared messages for {1} credential(s) to gateway PHI {0}.{2}",
                gatewayPhi, acceptedCredentialMessages.Count, detailedAccepted.ToString());
        }

        public void SendCredentialDeactivationNotificationsToGateway ( int gatewayPhi, IEnumerable <CredentialDeactivationNotification> notifications )
        {
            var logger = Infrastructure.Logger.GetLogger();
            // The stack call takes exactly two notifications. Any beyond the second are ignored,
            // and missing slots are filled with default-constructed notifications. With one
            // notification, slot 1 holds a default; with none, both slots do.
            var tids   = new CredentialDeactivationNotification[2];

            int i = 0;
            foreach ( var notification in notifications )
            {
                if ( i >= tids.Length ) break;
                tids[i++] = notification;
            }
            while ( i < tids.Length )
                tids[i++] = new CredentialDeactivationNotification();

            // Logs both slots, so padded slots show the default CredentialId.
            logger.Write(MessageType.TraceDetailed,
                "(SVStack.SendCredentialDeactivationNotificationsToGateway) Sending deactivation notifications to gateway PHI {0}, TIDs: {1}, {2}.",
                gatewayPhi, tids[0].CredentialId, tids[1].CredentialId);

            try
            {
                // Started, progress 1 of 1 and succeeded bracket the single stack call. On failure
                // only started has been logged before the exception is wrapped.
                logger.Write(KnownMessage.TransmitDatablockStarted, gatewayPhi, 0, 0);
                SVStack.SendCredentialDeactivationNotificationsToGateway(gatewayPhi,
                    tids[0].IsG1, tids[0].CredentialId, tids[1].IsG1, tids[1].CredentialId);
                logger.Write(KnownMessage.TransmitDatablockProgressed, 1, 1, gatewayPhi, 0, 0);
                logger.Write(KnownMessage.TransmitDatablockSucceeded, gatewayPhi, 0, 0);
            }
            catch ( BraraTo.DeviceStack.AccessingGatewayFailedException x )
            {
                // No credential results exist for notifications, so null is passed as the result.
                throw new VNServer.SVStackConnector.Connector.AccessingGatewayFailedException("Sending credential deactivation notifications has failed.", x, x.PendingData, null);
            }
        }

        public int GetCredentialDataListObjectId ( int gatewayPhi, string deviceData )
        {
            Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                "SVStack.GetCredentialDataListObjectId( {0}, {1} )",
                gatewayPhi, deviceData);
            // Passes the arguments straight to the stack without conversion or exception wrapping.
            return SVStack.GetCredentialDataListObjectId(gatewayPhi, deviceData);
        }

        public int DetermineLockBatteryState ( int phi, IEnumerable <LockBasicStateMessage> lockBasicStateMessages )
        {
            Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                "SVStack.DetermineLockBatteryState( {0}, - )",
                phi);
            // Lock messages are converted to stack parts lazily, as the stack enumerates them.
            return SVStack.DetermineLockBatteryState(phi, ConvertToStackLockBasicStateParts(lockBasicStateMessages));
        }

        /// <summary>
        /// Returns a deferred projection, so each enumeration reflects the source list's contents
        /// at that moment.
        /// </summary>
        private static IEnumerable <CredentialDataListItemMemoryInfo> ConvertToStackAllocations ( IEnumerable <CredentialDataListItemMemoryAllocation> allocationList )
        {
            return from item in allocationList
                   select new CredentialDataListItemMemoryInfo
                   {
                       ListObjectId = item.ListObjectId, CredentialId = item.CredentialId,
                       Offset       = item.Offset, Bytes = item.Bytes
                   };
        }

        public bool GatewayHasEapSizeBug ( int gatewayPhi )
        {
            Infrastructure.Logger.GetLogger().Write(MessageType.TraceDetailed,
                "SVStack.GetUpdateGatewayDataBlock( {0} )",
                gatewayPhi);

            // A data block is obtained only to read this flag and is disposed immediately after.
            using ( var datablock = SVStack.GetUpdateGatewayDataBlock(gatewayPhi) )
            {
                return datablock.GatewayHasEapSizeBug;
            }
        }

        /// <summary>
        /// BitValues and Data are narrowed to the byte and ushort the stack expects, and Date is
        /// copied into DateTime.
        /// </summary>
        private static IEnumerable <LockBasicStatePart> ConvertToStackLockBasicStateParts ( IEnumerable <LockBasicStateMessage> lockBasicStateMessages )
        {
            return from item in lockBasicStateMessages
                   select new LockBasicStatePart
                   {
                       BitValues = (byte)item.BitValues,
                       Data      = (ushort)item.Data,
                       DateTime  = item.Date
                   };
        }
    }
}
