/*
 * Declares a single call that preprocesses new export jobs and returns integer identifiers.
 */
using System.Collections.Generic;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IExportDataPreprocessor
	{
		IEnumerable<int> PreprocessNewExportJobs();
	}
}
