/*
 * Declares four parameterless operations: processing new commands, plus reset, export and import
 * for standalone debug mode.
 */
namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface ICommandProcessor
	{
		void ProcessNewCommands();

		void ResetForStandaloneDebugMode();

		void ProcessExportForStandaloneDebugMode();

		void ProcessImportForStandaloneDebugMode();
	}
}
