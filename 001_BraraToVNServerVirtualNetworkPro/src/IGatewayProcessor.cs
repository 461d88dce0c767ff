using System.Collections.Generic;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IGatewayProcessor
	{
		void ReceiveGatewayUpstreamMessages(IEnumerable<int> gatewayPhis);

		void SendCredentialMessages(IEnumerable<int> gatewayPhis);

		IDictionary<int, int> EstimateDataAmountForCredentialMessages(IEnumerable<int> gatewayPhis);
	}
}
