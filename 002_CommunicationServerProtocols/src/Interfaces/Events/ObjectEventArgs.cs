/*
 * Carries any value with an event; transfer files raise it with a progress text.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(object value)
        {
            Object = value;
        }

        public object Object { get; private set; }
    }
}
