/*
 * Carries a failed gateway access together with the gateway data still pending and the credential
 * messages, keyed by int, that had already been accepted before the failure.
 */
using System;
using System.Collections.Generic;

namespace BraraTo.VNServer.SVStackConnector.Connector
{
    public class AccessingGatewayFailedException : ApplicationException
    {
        public AccessingGatewayFailedException(string message, Exception innerException, 
            string pendingGatewayData, IDictionary<int, CredentialMessagesEnvelope> acceptedCredentialMessages)
            : base(message, innerException)
        {
            PendingGatewayData = pendingGatewayData;
            AcceptedCredentialMessages = acceptedCredentialMessages;
        }

        /// <summary>
        /// Chains to the main constructor with a null inner exception, for failures not caused by
        /// another exception.
        /// </summary>
        public AccessingGatewayFailedException(string message, 
            string pendingGatewayData, IDictionary<int, CredentialMessagesEnvelope> acceptedCredentialMessages)
            : this(message, null, pendingGatewayData, acceptedCredentialMessages)
        {
        }

        public string PendingGatewayData { get; private set; }

        /// <summary>
        /// Holds the dictionary reference as passed; nothing here checks it for null.
        /// </summary>
        public IDictionary<int, CredentialMessagesEnvelope> AcceptedCredentialMessages { get; private set; }
    }
}
