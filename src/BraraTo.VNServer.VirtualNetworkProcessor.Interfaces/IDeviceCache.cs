/*
 * Declares parameterless Reset and Update operations plus a query returning LockingSystemDevice
 * items as gateways.
 */
using System.Collections.Generic;
using BraraTo.VNServer.DomainTypes;

namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IDeviceCache
	{
		void Reset();

		void Update();

		IEnumerable<LockingSystemDevice> GetAllGateways();
	}
}
