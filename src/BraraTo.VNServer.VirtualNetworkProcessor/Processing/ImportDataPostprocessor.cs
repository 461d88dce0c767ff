/*
 * Post-processes the messages imported into the cache from gateways. It pushes their effects to
 * the lock system manager connector, then removes them from the cache.
 * PostprocessGatewayUpstreamMessages runs a fixed sequence: log the upstream messages, handle lock
 * battery warnings, then credential data transfer acknowledgements, then credential deactivations,
 * and finally delete the upstream messages. Each of the three processing steps catches and logs
 * its own exceptions, so one failing step does not stop the later steps or the final delete. All
 * methods share the three injected connectors and hold no other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraraTo.VNServer.DomainTypes;
using BraraTo.VNServer.LsmConnector.Connector;
using BraraTo.VNServer.SVStackConnector.Connector;
using BraraTo.VNServer.Utilities.Application;
using BraraTo.VNServer.Utilities.Infrastructure;
using BraraTo.VNServer.Utilities.Logging;
using BraraTo.VNServer.VNCacheConnector.Connector;

namespace BraraTo.VNServer.VirtualNetworkProcessor.Processing
{
    /// <summary>
    /// Reads pending work through the cache connector, reports results through the lock system
    /// manager connector, and asks the stack connector to resolve credential data list objects.
    /// </summary>
    public class ImportDataPostprocessor : IImportDataPostprocessor
    {
        private readonly ILockSysMgrConnector _lockSysMgrConnector;
        private readonly ICacheConnector _cacheConnector;
        private readonly IStackConnector _stackConnector;

        /// <summary>
        /// The connectors are stored as given, without null checks, and are used on every
        /// postprocessing run.
        /// </summary>
        public ImportDataPostprocessor(ILockSysMgrConnector lockSysMgrConnector, ICacheConnector cacheConnector,
            IStackConnector stackConnector)
        {
            _lockSysMgrConnector = lockSysMgrConnector;
            _cacheConnector = cacheConnector;
            _stackConnector = stackConnector;
        }

        /// <summary>
        /// The delete on the last step runs even when a processing step failed, because each step
        /// swallows its exceptions after logging them. Only exceptions from the two cache calls or
        /// the logger escape to the caller.
        /// </summary>
        public void PostprocessGatewayUpstreamMessages()
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();
            logger.Write(KnownMessage.PostprocessImportDataStarted);
            _cacheConnector.LogGatewayUpstreamMessages();
            ProcessLockBatteryWarningMessages();
            ProcessCredentialDataTransferAcknowledgeMessages();
            ProcessCredentialDeactivationMessages();
            _cacheConnector.DeleteGatewayUpstreamMessages();
            logger.Write(KnownMessage.PostprocessImportDataSucceeded);
        }

        public void ProcessGatewayUpstreamMessagesHistory()
        {
        }

        private void ProcessCredentialDataTransferAcknowledgeMessages()
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            try
            {
                // Holds the previous message so that a run of adjacent messages with the same
                // CredentialId and CredentialDataMessageId is handled once. For example, the
                // sequence (A,1), (A,1), (A,2), (A,1) is handled three times: the first, third and
                // fourth messages.
                CredentialDataTransferAcknowledgeMessage lastMessage = null;

                foreach (CredentialDataTransferAcknowledgeMessage message in _cacheConnector
                    .GetCredentialDataTransferAcknowledgeMessages())
                {
                    if (lastMessage == null || (lastMessage.CredentialId != message.CredentialId ||
                                                lastMessage.CredentialDataMessageId != message.CredentialDataMessageId))
                    {
                        int listObjectId;

                        try
                        {
                            // If reading the device data or resolving the list object fails, only
                            // this message is skipped. The continue also skips the lastMessage
                            // update, so an identical next message is tried again.
                            string deviceData = BraraTo.DeviceStack.CallbackRegistry.VNServerCallbacks
                                .GetDeviceData(message.GatewayPhi, 0, 0, 0);
                            listObjectId = _stackConnector.GetCredentialDataListObjectId(message.GatewayPhi,
                                deviceData);
                        }
                        catch (Exception ex)
                        {
                            logger.Write(KnownMessageType.Error, "Invalid device data for gateway {0}. Exception={1}",
                                message.GatewayPhi, ex.ToString());
                            continue;
                        }

                        // A null id means no matching credential data list item is in the cache.
                        // The message is then ignored but still counts as lastMessage.
                        int? credentialDataItemId = _cacheConnector.GetCredentialDataListItemId(message.GatewayPhi,
                            listObjectId, message.CredentialId, message.CredentialDataMessageId);
                        if (credentialDataItemId != null)
                        {
                            // ToList takes a snapshot before LogAndDeleteCredentialMessages runs.
                            // The lazy Distinct projections below therefore enumerate this
                            // in-memory list rather than the cache.
                            List<CredentialMessage> credentialMessages =
                                _cacheConnector.GetCredentialMessages(credentialDataItemId.Value).ToList();
                            IEnumerable<int> changeRequestIds = credentialMessages.Where(
                                credentialMessage => credentialMessage.ChangeRequestId != null).Select(
                                    credentialMessage => credentialMessage.ChangeRequestId.Value).Distinct();
                            IEnumerable<int> timeConfigurationIds = credentialMessages.Where(
                                credentialMessage => credentialMessage.TimeConfigurationId != null).Select(
                                    credentialMessage => credentialMessage.TimeConfigurationId.Value).Distinct();

                            // The credential messages are removed before the pending checks below,
                            // which query the cache for this gateway.
                            _cacheConnector.LogAndDeleteCredentialMessages(credentialDataItemId.Value);

                            foreach (int changeRequestId in changeRequestIds)
                            {
                                // A change request is acknowledged only when the cache reports no
                                // credential message still pending for it on this gateway.
                                // Otherwise it waits for a later acknowledgement.
                                if (
                                    !_cacheConnector.IsChangeRequestCredentialMessagePending(message.GatewayPhi,
                                        changeRequestId))
                                {
                                    AcknowledgeChangeRequestItems(changeRequestId);
                                }
                            }

                            // Time configurations follow the same rule as change requests, each
                            // checked once thanks to Distinct.
                            foreach (int timeConfigurationId in timeConfigurationIds)
                            {
                                if (!_cacheConnector.IsTimeConfigurationCredentialMessagePending(message.GatewayPhi,
                                    timeConfigurationId))
                                {
                                    AcknowledgeTimeConfiguration(timeConfigurationId);
                                }
                            }
                        }
                    }

                    lastMessage = message;
                }

                // Runs only if the loop completes. All acknowledge messages are then deleted,
                // including those skipped for bad device data or missing list items. If anything
                // in the loop throws, the delete is skipped and the error is logged below.
                _cacheConnector.DeleteCredentialDataTransferAcknowledgeMessages();
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error,
                    "Error while processing credential data transfer acknowledge messages: {0}", ex);
            }
        }

        /// <summary>
        /// Recurses into the linked item first, so a chain of linked items is acknowledged from the
        /// far end back to this one. A failure in a linked item is logged there and does not stop
        /// this item from being processed.
        /// </summary>
        private void AcknowledgeChangeRequestItems(int changeRequestId)
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            DirectChangeRequestItem directChangeRequestItem =
                _cacheConnector.GetDirectChangeRequestItem(changeRequestId);

            if (directChangeRequestItem.LinkedChangeRequestItemId != null)
            {
                AcknowledgeChangeRequestItems(directChangeRequestItem.LinkedChangeRequestItemId.Value);
            }

            try
            {
                // If reporting an order throws, the remaining orders are not reported and the item
                // is not marked acknowledged. Orders reported before the failure are not rolled
                // back.
                foreach (int orderId in directChangeRequestItem.OrderIds)
                {
                    _lockSysMgrConnector.ReportDirectChangeRequestOrderAsAcknowledged(orderId);
                }
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error, "Could´t set change request item {0} as acknowledged ({1})",
                    changeRequestId, ex);

                return;
            }

            // Reached only after every order of the item was reported successfully.
            _cacheConnector.MarkDirectChangeRequestItemAsAcknowledged(changeRequestId);
        }

        /// <summary>
        /// Sends the cached time configuration set to the lock system manager. It is marked
        /// acknowledged only if both the fetch and the send succeed.
        /// </summary>
        private void AcknowledgeTimeConfiguration(int timeConfigurationId)
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            try
            {
                CredentialTimeConfiguration timeConfiguration =
                    _cacheConnector.GetCredentialTimeConfigurationSet(timeConfigurationId);

                _lockSysMgrConnector.SetCredentialTimeConfiguration(timeConfiguration);
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error, "Could´t set time configuration {0} as acknowledged ({1})",
                    timeConfigurationId, ex);

                return;
            }

            _cacheConnector.MarkCredentialTimeConfigurationSetAsAcknowledged(timeConfigurationId);
        }

        private void ProcessCredentialDeactivationMessages()
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            try
            {
                foreach (CredentialDeactivationMessage message in _cacheConnector.GetCredentialDeactivationMessages())
                {
                    // A failure here is not caught per message. It falls through to the outer
                    // catch, which skips the remaining messages and the delete.
                    LockingSystemDevice gateway = _cacheConnector.GetDevice(message.GatewayPhi, 0);

                    // For a LockingSystem gateway, the lowest three bits decide isG2Device and
                    // zero is passed as bitValues. For any other gateway type the bits are passed
                    // through and isG2Device is false. Example: BitValues 5 gives (true, 0) for a
                    // LockingSystem gateway and (false, 5) otherwise.
                    bool isG2Device = (gateway.Type == DeviceType.LockingSystem)
                                      && ((message.BitValues & 7) != 0);
                    int bitValues = gateway.Type != DeviceType.LockingSystem
                        ? message.BitValues
                        : 0;

                    // A failed report is logged and the loop moves on. Because the delete below
                    // still runs, that deactivation message is dropped rather than retried.
                    try
                    {
                        _lockSysMgrConnector.SetCredentialDeactivated(gateway.LockingSystem, message.LockId,
                            bitValues, message.DeactivatedCredentialId, isG2Device, gateway.Type);
                    }
                    catch (Exception ex)
                    {
                        logger.Write(KnownMessageType.Error,
                            "Could´t set credential {0} as deactivated for lock {1} ({2})",
                            message.DeactivatedCredentialId, message.LockId, ex);
                    }
                }

                // Reached only when every message was read and its gateway found.
                _cacheConnector.DeleteCredentialDeactivationMessages();
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error, "Error while processing credential deactivation messages: {0}",
                    ex);
            }
        }

        private void ProcessLockBatteryWarningMessages()
        {
            IContextLogger logger = Infrastructure.Logger.GetLogger();

            try
            {
                logger.Write(MessageType.TraceImportant, "Read all locks which are non gateways ...");
                // The whole history of each lock is checked on every run, not just newly imported
                // messages.
                IEnumerable<LockingSystemDevice> locks = _cacheConnector.GetAllLocks(null, false);

                foreach (LockingSystemDevice lockDevice in locks)
                {
                    logger.Write(MessageType.TraceImportant, "Lock battery warning messages for LId={0}, Phi={1}",
                        lockDevice.Id, lockDevice.Phi);
                    IEnumerable<LockBasicStateMessage> lockBasicStateMessages =
                        _cacheConnector.GetLockBasicStateMessagesHistory(lockDevice.LockingSystem,
                            lockDevice.Id);
                    // A single warning anywhere in the lock's history is enough. Only true is ever
                    // sent, so a lock without warnings is logged but its existing flag is not
                    // cleared here.
                    bool batteryWarning = lockBasicStateMessages.Any(x => x.BatteryWarning);
                    if (batteryWarning)
                    {
                        try
                        {
                            logger.Write(MessageType.TraceImportant, "Has lock battery warning for LId={0}, Phi={1}",
                                lockDevice.Id, lockDevice.Phi);
                            // A failure for one lock is logged and the loop continues with the
                            // next lock.
                            _lockSysMgrConnector.SetLockBatteryWarning(lockDevice.LockingSystem, lockDevice.Id, true);
                        }
                        catch (Exception ex)
                        {
                            logger.Write(KnownMessageType.Error, "Can´t set lock battery warning for lock {0}: {1}",
                                lockDevice.Id, ex);
                        }
                    }
                    else
                    {
                        logger.Write(MessageType.TraceImportant,
                            "Has´t lock battery warning messages for LId={0}, Phi={1}", lockDevice.Id, lockDevice.Phi);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write(KnownMessageType.Error, "Error while processing lock battery warning messages: {0}",
                    ex);
            }
        }
    }
}
