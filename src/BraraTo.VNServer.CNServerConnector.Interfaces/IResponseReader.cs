/*
 * Declares reading response text up to a separator character, or reading whatever is available.
 */
namespace BraraTo.VNServer.CNServerConnector
{
    public interface IResponseReader
    {
        string Read(char separator);
        string ReadAvailable();
    }
}
