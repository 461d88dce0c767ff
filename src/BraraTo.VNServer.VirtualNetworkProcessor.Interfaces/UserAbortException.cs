/*
 * Defines an ApplicationException for a user abort that always carries one fixed message.
 */
using System;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public class UserAbortException : ApplicationException
	{
		public UserAbortException()
			: base("The user has aborted the pending action.")
		{
		}
	}
}
