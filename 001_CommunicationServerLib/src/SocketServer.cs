using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CommunicationServer.Protocols;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;
using ErrorEventArgs = CommunicationServer.Protocols.Interfaces.Events.ErrorEventArgs;

namespace CommunicationServerLib
{
    /// <summary>
    /// Serves each connection that SocketListener accepts on a background thread: it receives the
    /// messages one after the other and sends every received command back, as its response. The
    /// exception that ends a connection, EndOfStreamException when the client closes, is raised as
    /// Error.
    /// </summary>
    internal class SocketServer : ITransferServerService
    {
        private BinaryWriter m_Writer;

        public event EventHandler<ObjectEventArgs> MessageReceiving;

        public event EventHandler<MessageEventArgs> MessageReceived;

        public event EventHandler<ErrorEventArgs> Error;

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        /// <summary>
        /// Called on the listener's thread for each accepted socket.
        /// </summary>
        internal void ConnectionRequest(Socket socket, TcpListener listener)
        {
            Thread thread = new Thread(() => Execute(socket));
            thread.Name = "SocketServerBackground";
            thread.IsBackground = true;
            thread.Start();
        }

        public void SendMessage(ITransferObject transferObject)
        {
            transferObject.Send(m_Writer);
        }

        private void Execute(Socket socket)
        {
            using (Stream stream = new NetworkStream(socket, true))
            {
                BinaryReader reader = new BinaryReader(stream);
                BinaryWriter writer = new BinaryWriter(stream);
                m_Writer = writer;
                Fire(Connected);

                try
                {
                    while (true)
                    {
                        ReceiveMessage(reader, writer);
                    }
                }
                catch (Exception exception)
                {
                    EventHandler<ErrorEventArgs> error = Error;
                    if (error != null)
                    {
                        error(this, new ErrorEventArgs(exception));
                    }
                }
            }
            Fire(Disconnected);
        }

        private void ReceiveMessage(BinaryReader reader, BinaryWriter writer)
        {
            ITransferObject message = MessageObjectFactory.CreateTransferObject((MessageType)reader.ReadInt32());
            message.MessageReceiving += OnMessageReceiving;
            message.Receive(reader);

            EventHandler<MessageEventArgs> received = MessageReceived;
            if (received != null)
            {
                received(this, new MessageEventArgs(message));
            }

            // A received command has processed itself; sent back, it is the response.
            if (message is Command)
            {
                message.Send(writer);
            }
        }

        private void OnMessageReceiving(object sender, ObjectEventArgs e)
        {
            EventHandler<ObjectEventArgs> receiving = MessageReceiving;
            if (receiving != null)
            {
                receiving(this, e);
            }
        }

        private void Fire(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
