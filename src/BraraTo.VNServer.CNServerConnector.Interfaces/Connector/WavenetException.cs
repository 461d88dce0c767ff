/*
 * Declares an exception type with the three usual constructors, which pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace BraraTo.VNServer.CNServerConnector.Connector
{
    public class WavenetException : Exception
    {
        public WavenetException()
        {
        }

        public WavenetException(string message) : base(message)
        {
        }

        public WavenetException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
