/*
 * Pairs a credential data list item with its messages; a default instance leaves Messages null.
 */
using System.Collections.Generic;
using BraraTo.VNServer.DomainTypes;

namespace BraraTo.VNServer.SVStackConnector.Connector
{
    public struct CredentialMessagesEnvelope
    {
        public CredentialDataListItem CredentialDataListItem;
        public IEnumerable<CredentialMessage> Messages;
        
    }
}
