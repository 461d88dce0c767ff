using System;

namespace BraraTo.VNServer.Utilities.Helpers
{
    /// <summary>
    /// Converts bytes to text and back, two hex characters a byte.
    /// </summary>
    public static class BytesStringConverter
    {
        public static string BytesToString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static byte[] StringToBytes(string text)
        {
            return Convert.FromHexString(text);
        }
    }
}
