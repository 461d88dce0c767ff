/*
 * Parses the hex byte taken by Mid(BufList[pos],5,2) and drops its top bit, so 0x85 gives 5. It
 * then reports whether the result is at most maxTimespan.
 */
using System.Runtime.InteropServices;
partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsWithinTimespan(string[] BufList,int pos,int maxPos,int lastTime,int deviceClass,int maxTimespan)
    {
        maxPos = maxPos;
        lastTime = lastTime;
        deviceClass = deviceClass;
        int timespan = ((int)myVal(("0x" + Mid(BufList[pos],5,2))));
        if (timespan >= 128)
        {
            timespan = (timespan - 128);
        }
        bool ret;
        if (timespan <= maxTimespan)
        {
            ret = true;
        }
        else
        {
            ret = false;
        }
        return ret;
    }
}
