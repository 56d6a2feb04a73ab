/*
 * Carries the exception an Error event reports, such as one that ends a connection.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }
}
