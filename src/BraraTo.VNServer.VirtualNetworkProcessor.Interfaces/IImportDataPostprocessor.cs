/*
 * Declares two parameterless operations for postprocessing gateway upstream messages and
 * processing their history.
 */
namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IImportDataPostprocessor
	{
		void PostprocessGatewayUpstreamMessages();

		void ProcessGatewayUpstreamMessagesHistory();
	}
}
