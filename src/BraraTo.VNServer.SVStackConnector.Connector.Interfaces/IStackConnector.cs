using System;
using System.Collections.Generic;
using BraraTo.VNServer.DomainTypes;

namespace BraraTo.VNServer.SVStackConnector.Connector
{
    public interface IStackConnector
    {
        /// <summary>
        /// Creates a string describing a change request for a credential
        /// This string is a protocol element of the sv stack external interface (semicolon based protocol)
        /// </summary>
        /// <param name="credentialPhi">Owner phi of the credential to change</param>
        /// <param name="credentialPhiExtension">Extension to the phi</param>
        /// <param name="credentialDeviceType">Type of the credential (must be transponder, pinpad or mac credential type)</param>
        /// <param name="dataset">Dataset field of credential</param>
        /// <param name="lockIdsToGrant">Id's of the locks that are granted</param>
        /// <param name="lockIdsToRevoke">Id's of the locks that are revoked</param>
        /// <param name="tidG1">TID group 1</param>
        /// <param name="timezoneGroupG1">Timezone group G1</param>
        /// <param name="timezoneGroupG2">Timezone group G2</param>
        /// <param name="validFrom">Begin of interval where the card is valid</param>
        /// <param name="validTo">End of interval where the card is valid</param>
        /// <param name="gatewayHasEapSizeBug">gateway has eap size bug?</param>
        /// <returns>The change request</returns>
        string[] CreateChangeRequestCredentialData(int credentialPhi, int credentialPhiExtension,
            DeviceType credentialDeviceType, int dataset, IEnumerable<int> lockIdsToGrant, IEnumerable<int> lockIdsToRevoke,
            int tidG1, int timezoneGroupG1, int timezoneGroupG2, DateTime validFrom, DateTime validTo,  int expirationDeltaHours, 
            bool gatewayHasEapSizeBug);

        /// <summary>
        /// Creates a string with a gateway credential data change message (wrapped change request)
        /// </summary>
        /// <param name="credentialDeviceType">The credential type</param>
        /// <param name="payload">The change request to be wrapped into a gateway message</param>
        /// <returns>The gateway message (string)</returns>
        string CreateChangeRequestCredentialDataMessage(DeviceType credentialDeviceType, string payload);

        /// <summary>
        /// Reads the gateway upstream messages from a gateway and 
        /// deletes them afterwards from the respective local queues
        /// </summary>
        /// <param name="gatewayPhi">Gateway</param>
        /// <returns>A list of gateway upstream messages</returns>
        IEnumerable<GatewayUpstreamMessage> ReadGatewayUpstreamMessages(int gatewayPhi);

        /// <summary>
        /// Send a collection of updates to a gateway - updates contain messages for credential and lock data lists
        /// </summary>
        /// <param name="gatewayPhi">Phi of gateway to send data to</param>
        /// <param name="updateData">Update data to send to lock gateway</param>
        void SendUpdateDataToGateway(int gatewayPhi, string updateData);

        /// <summary>
        /// Sends messages to a gateway and returns the accepted credential messages
        /// </summary>
        /// <param name="gatewayPhi">Id of the gateway to send to</param>
        /// <param name="credentialMessages">The messages sorted by credential</param>
        /// <param name="currentCredentialDataListAllocation">List that contains the memory allocation of credentials in target gateways credential data list</param>
        /// <param name="messageIdGenerator">Function to generate a message id (requires number of credentials in given message)</param>
        /// <returns>Those credential messages that were actually accepted by the gateway</returns>
        /// <exception cref="AccessingGatewayFailedException">An exception is thrown if the message cannot be accepted</exception>
        IDictionary<int, CredentialMessagesEnvelope> SendCredentialMessagesToGateway(int gatewayPhi, 
            IDictionary<int, CredentialMessagesEnvelope> credentialMessages,
            IEnumerable<CredentialDataListItemMemoryAllocation> currentCredentialDataListAllocation, 
            Func<int, int> messageIdGenerator);

        /// <summary>
        /// Estimates the amount of data needed to send given credential messages to given gateway
        /// </summary>
        /// <param name="gatewayPhi">Id of the gateway</param>
        /// <param name="credentialMessages">The messages sorted by credential</param>
        /// <param name="currentCredentialDataListAllocation">List that contains the memory allocation of credentials in target gateways credential data list</param>
        /// <param name="messageIdGenerator">Function to generate a message id (requires number of credentials in given message)</param>
        /// <returns>Amount of data, including overhead</returns>
        int EstimateDataAmountForCredentialMessages(int gatewayPhi, IDictionary<int, CredentialMessagesEnvelope> credentialMessages,
            IEnumerable<CredentialDataListItemMemoryAllocation> currentCredentialDataListAllocation, 
            Func<int, int> messageIdGenerator);

        /// <summary>
        /// Sends single (!) credential deactivation notifications for all given credentials to given 
        /// gateway
        /// </summary>
        /// <exception cref="AccessingGatewayFailedException">An exception is thrown if something fails for 
        /// sending a notification</exception>
        /// <param name="gatewayPhi">Id of the gateway</param>
        /// <param name="notifications">Collection of message wrappers for which to send the notification </param>
        void SendCredentialDeactivationNotificationsToGateway(int gatewayPhi, 
            IEnumerable<CredentialDeactivationNotification> notifications);

        /// <summary>
        /// Gets an unique id for a credential data list object, eg a credential or lock data list object.
        /// </summary>
        /// <param name="deviceData">Unique data of credential (encoded pin, eapsn,...)</param>
        int GetCredentialDataListObjectId(int gatewayPhi, string deviceData);

        /// <summary>
        /// Determines the lock battery state. A state change is recognized if the list of lock battery state 
        /// messages has changed. A changed battery status is represented as a change of the result.
        /// </summary>
        /// <param name="phi">The phi of the lock</param>
        /// <param name="lockBasicStateMessages">List of state messages (typically this is daily)</param>
        /// <returns>Lock battery state</returns>
        int DetermineLockBatteryState(int phi, IEnumerable<LockBasicStateMessage> lockBasicStateMessages);

        bool GatewayHasEapSizeBug(int gatewayPhi);
    }
}
