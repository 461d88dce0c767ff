partial class Module1
{
    /// <summary>
    /// Concatenates count entries as lowercase hex, each prefixed "0x" and followed by two spaces;
    /// count zero returns null.
    /// </summary>
    internal unsafe static string UIntArrayToHexString(uint* arr,byte count)
    {
        string str = null;
        str = null;
        for (int i = 0; i < count; i++)
        {
            uint num = ((uint)((int)arr[i]));
            str = (str + ("0x" + (string)((object)num.ToString("x")) + "  "));
        }
        string ret_val = str;
        return ret_val;
    }
}
