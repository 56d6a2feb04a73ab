/*
 * Maps a received message type to a new, empty transfer object whose Receive then fills it:
 * TransferFile, TransferMemoryStreamFile, or Command, which has no document until one is loaded.
 * Any other type throws InvalidOperationException naming its numeric value.
 */
using System;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
    internal class MessageObjectFactory
    {
        public static ITransferObject CreateTransferObject(MessageType messageType)
        {
            switch (messageType)
            {
                case MessageType.TransferFile:
                    return new TransferFile(string.Empty, string.Empty);
                case MessageType.TransferMemoryStreamFile:
                    return new TransferMemoryStreamFile(string.Empty);
                case MessageType.Command:
                    return new Command(null);
                default:
                    throw new InvalidOperationException(string.Format("Unknown message type, {0}", (int)messageType));
            }
        }
    }
}
