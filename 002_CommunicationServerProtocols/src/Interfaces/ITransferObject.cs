using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols.Interfaces
{
    /// <summary>
    /// An object that travels over the connection: Send writes its message type and its data, and
    /// Receive reads the data that follows the message type.
    /// </summary>
    public interface ITransferObject
    {
        void Receive(BinaryReader reader);

        void Send(BinaryWriter writer);

        string Name { get; }

        XmlDocument Xml { get; }

        string CommandType { get; }

        event EventHandler<ObjectEventArgs> MessageReceiving;
    }
}
