/*
 * Carries the transfer object a MessageReceived event reports, after its Receive has read it.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(ITransferObject message)
        {
            Message = message;
        }

        public ITransferObject Message { get; private set; }
    }
}
