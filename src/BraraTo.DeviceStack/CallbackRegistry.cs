/*
 * Holds one process-wide, settable reference to the server's callback implementation so driver
 * code can reach it.
 */
namespace BraraTo.DeviceStack
{
    public class CallbackRegistry
    {
        public static IVNServerCallbacks VNServerCallbacks;
    }
}
