/*
 * Declares four gateway operations, each given a sequence of integer gateway keys: receiving
 * upstream messages, sending credential messages, estimating their data amount as an
 * integer-to-integer map, and sending deactivation notifications.
 */
using System.Collections.Generic;
using BraraTo.VNServer.DomainTypes;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IGatewayProcessor
	{
		void ReceiveGatewayUpstreamMessages(IEnumerable<int> gatewayPhis);

		void SendCredentialMessages(IEnumerable<int> gatewayPhis);

		IDictionary<int, int> EstimateDataAmountForCredentialMessages(IEnumerable<int> gatewayPhis);

		/// <summary>
		/// Unlike the other operations, this one also takes the existing LockingSystemDevice
		/// gateways alongside the specified keys.
		/// </summary>
		void SendCredentialDeactivationNotifications(IEnumerable<int> specifiedGatewayPhis, IEnumerable<LockingSystemDevice> existingGateways);
	}
}
