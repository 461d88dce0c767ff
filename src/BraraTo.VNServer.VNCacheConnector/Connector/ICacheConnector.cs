/*
 * Declares the cache database operations of the VN server in four groups: database upkeep,
 * devices, export preparation, sending and import. Export preparation takes export jobs and their
 * items, gives credential messages to direct change request items and time configuration sets that
 * lack them, and marks those as having them. Sending works per gateway phi, linking credential
 * messages to credential data list items and keeping pending gateway update data. Import stores
 * gateway upstream messages and reads back acknowledgements and deactivations, and resolves them
 * to credential data list items.
 */
using System.Collections.Generic;
using BraraTo.VNServer.DomainTypes;

namespace BraraTo.VNServer.VNCacheConnector.Connector
{
    /// <summary>
    /// The VN server's cache database: devices, export data, credential messages and gateway data.
    /// </summary>
    public interface ICacheConnector
    {
        #region Database

        string GetDatabaseVersion();
        void CompactDatabase(int version);

        #endregion

        #region Devices

        void Reset();
        void ResetForStandaloneDebugMode();
        void SaveLockingSystemDevice(LockingSystemDevice device, bool isWriteToAx);
        void DeleteLockingSystemDevice(int phi, int phiExtension, int dataset);
        /// <summary>
        /// The types are a params array, so a call may pass any number of them, including none,
        /// which arrives as an empty array.
        /// </summary>
        void DeleteLockingSystemDevice(LockingSystem lockingSystem, int id, params DeviceType[] types);
        IEnumerable<LockingSystemDevice> GetAllGateways();
        IEnumerable<LockingSystemDevice> GetAllGateways(LockingSystem lockingSystem);
        LockingSystemDevice GetDevice(int phi, int phiExtension);
        LockingSystemDevice GetCredentialDevice(LockingSystem lockingSystem, int credentialId);
        IEnumerable<LockingSystemDevice> GetAllLocks(LockingSystem lockingSystem, bool includeGateways);

        #endregion

        #region Export preparation

        void DeleteExportJob(int exportJobId);
        void AddExportJobs(ExportJob[] exportJobs);
        void AddExportJobItems(ExportJobItem[] exportJobItems);
        void SaveCredentialTimeConfigurationSet(CredentialTimeConfiguration timeConfiguration);
        void PrepareDirectChangeRequests();
        void MarkExportJobItemsAsPrepared();
        void LinkRelatedDirectChangeRequestItems();
        /// <summary>
        /// This query and the two after it select work still lacking credential messages; the two
        /// Mark calls further down take no ids and mark all such entries at once.
        /// </summary>
        int GetNumberOfDirectChangeRequestItemsNotHavingCredentialMessages();
        IEnumerable<DirectChangeRequestItem> GetDirectChangeRequestItemsNotHavingCredentialMessages();
        IEnumerable<CredentialTimeConfiguration> GetCredentialTimeConfigurationSetsNotHavingCredentialMessages();
        /// <summary>
        /// Both the change request id and the time configuration id are nullable, so a message can
        /// name either one or neither.
        /// </summary>
        void AddCredentialMessage(int gatewayPhi, int? changeRequestId, int? timeConfigurationId, int credentialId, string message, int sequenceNumber);
        void MarkAllDirectChangeRequestItemsAsHavingCredentialMessages();
        void MarkAllCredentialTimeConfigurationSetsAsHavingCredentialMessages();

        #endregion

        #region Sending

        /// <summary>
        /// Each sending query here takes a gateway phi, so data list work is done one gateway at a
        /// time.
        /// </summary>
        IEnumerable<CredentialMessage> GetCredentialMessagesNotAttachedToCredentialDataList(int gatewayPhi);
        IEnumerable<CredentialDataListItem> GetCredentialDataListItems(int gatewayPhi);
        int GetNextMessageId(int credentialId, bool increment);
        int AddCredentialDataListItem(CredentialDataListItem item);
        void AttachCredentialMessageToCredentialDataList(int credentialMessageId, int credentialDataListItemId);
        string GetPendingGatewayUpdateData(int gatewayPhi);
        void AddPendingGatewayUpdateData(int gatewayPhi, string updateData);
        void DeletePendingGatewayUpdateData(int gatewayPhi);
        /// <summary>
        /// Takes no gateway phi and yields one CredentialMessageInfo per gateway and export job,
        /// holding the highest credential id already in a credential data list.
        /// </summary>
        IEnumerable<CredentialMessageInfo> GetInfoForLatestCredentialMessagesAttachedToCredentialDataList();
        IEnumerable<CredentialDeactivationNotification> GetCredentialDeactivationNotifications(int gatewayPhi);

        #endregion

        #region Import

        void AddGatewayUpstreamMessage(GatewayUpstreamMessage message, int index);
        void LogGatewayUpstreamMessages();
        void DeleteGatewayUpstreamMessages();
        IEnumerable<CredentialDataTransferAcknowledgeMessage> GetCredentialDataTransferAcknowledgeMessages();
        IEnumerable<CredentialDeactivationMessage> GetCredentialDeactivationMessages();
        IEnumerable<LockBasicStateMessage> GetLockBasicStateMessagesHistory(LockingSystem lockingSystem, int lockId);
        void DeleteCredentialDataTransferAcknowledgeMessages();
        void DeleteCredentialDeactivationMessages();
        /// <summary>
        /// The nullable result leaves room for no item matching the gateway, list object,
        /// credential and message id together.
        /// </summary>
        int? GetCredentialDataListItemId(int gatewayPhi, int listObjectId, int credentialId, int messageId);
        IEnumerable<CredentialMessage> GetCredentialMessages(int credentialDataListItemId);
        void LogAndDeleteCredentialMessages(int credentialDataListItemId);
        /// <summary>
        /// Pending checks take the gateway phi as well as the id, so the same change request or
        /// time configuration set can be pending on one gateway and not on another.
        /// </summary>
        bool IsChangeRequestCredentialMessagePending(int gatewayPhi, int changeRequestId);
        bool IsTimeConfigurationCredentialMessagePending(int gatewayPhi, int timeConfigurationId);
        DirectChangeRequestItem GetDirectChangeRequestItem(int id);
        void MarkDirectChangeRequestItemAsAcknowledged(int id);
        CredentialTimeConfiguration GetCredentialTimeConfigurationSet(int id);
        void MarkCredentialTimeConfigurationSetAsAcknowledged(int id);

        #endregion
    }
}
