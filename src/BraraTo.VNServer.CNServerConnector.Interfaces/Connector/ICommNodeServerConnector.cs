/*
 * Declares a disposable connector that is started and reports whether its connection is
 * established. It reads and writes string data addressed by an int phi, and also exposes a
 * page-based public read and a GetEas call.
 */
using System;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
    public interface ICommNodeServerConnector : IDisposable
    {
        void Start();
        bool ConnectionEstablished { get; }

        string ReadPublic(int phi, int page);
        void Write(int phi, string payload, string header, int writeSlowTimeoutMs);
        string Read(int phi, int index, int responseLength);
        string GetEas(int phi, int dataset, string hEAS, string payload);
    }
}
