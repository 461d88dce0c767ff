namespace BraraTo.VNServer.VirtualNetworkProcessor
{
	public interface IDeviceCache
	{
		void Reset();

		void Update();
	}
}
