/*
 * Events and the send call of one connection's server side: received messages, progress texts,
 * errors that end the connection, and its start and end.
 */
using System;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols.Interfaces
{
    public interface ITransferServerService
    {
        event EventHandler<ObjectEventArgs> MessageReceiving;

        event EventHandler<MessageEventArgs> MessageReceived;

        event EventHandler<ErrorEventArgs> Error;

        event EventHandler Connected;

        event EventHandler Disconnected;

        void SendMessage(ITransferObject transferObject);
    }
}
