using System.Runtime.InteropServices;
partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsWithinTimespan(string[] BufList,int pos,int maxPos,int lastTime,int deviceClass,int maxTimespan)
    {
        maxPos = maxPos;
        lastTime = lastTime;
        deviceClass = deviceClass;
        int num6 = ((int)myVal(("0x" + Mid(BufList[pos],5,2))));
        if (num6 >= 128)
        {
            num6 = (num6 - 128);
        }
        bool ret;
        if (num6 <= maxTimespan)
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
