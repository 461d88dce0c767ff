partial class Module1
{
    /// <summary>
    /// Joins the decimal values of count bytes, each followed by two spaces; a count of 0 returns
    /// null.
    /// </summary>
    internal unsafe static string ByteArrayToString(byte* arr,byte count)
    {
        string str = null;
        str = null;
        for (int i = 0; i < count; i++)
        {
            str = (str + (arr[i] + "  "));
        }
        string ret_val = str;
        return ret_val;
    }
}
