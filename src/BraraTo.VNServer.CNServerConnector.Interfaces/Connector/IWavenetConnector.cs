/*
 * Declares a disposable connector with Connect and byte-array counterparts of the string-based
 * Write, Read and GetEas calls.
 */
using System;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
    public interface IWavenetConnector : IDisposable
    {
        void Connect();

        void Write(int phi, byte[] data);
        byte[] Read(int phi, int index, int responseLength);
        byte[] GetEas(int phi, int dataSet, byte[] hdrData, byte[] pldData);
    }
}
