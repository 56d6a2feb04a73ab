/*
 * Accepts TCP connections on port 9999 on every local address and hands each accepted socket to a
 * SocketServer, which raises the message, error and connection events and sends messages. Run
 * starts the listener on the caller's thread, then a background thread loops on accepting. Event
 * subscriptions and SendMessage calls made through the interface pass straight to that
 * SocketServer. Close stops the listener first, which ends the accept loop, then aborts the
 * thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;
using ErrorEventArgs = CommunicationServer.Protocols.Interfaces.Events.ErrorEventArgs;

namespace CommunicationServerLib
{
    public class SocketListener : ITransferServerService, System.IDisposable
    {
        private Thread m_Thread;
        private TcpListener m_Listener;
        /// <summary>
        /// Created once in the constructor and kept for the object's life; it receives every socket
        /// the loop accepts.
        /// </summary>
        private readonly SocketServer m_SocketServer;

        public SocketListener()
        {
            m_SocketServer = new SocketServer();
            // Created here but started only by Run; as a background thread it does not keep the
            // process alive while blocked on accept.
            m_Thread = new Thread(WaitForConnection) {IsBackground = true};
        }

        public void Run()
        {
            // Run works once only. A second call throws (a SocketException while the first listener
            // holds the port), and after Close the thread field is null.
            // The listener starts on the caller's thread, so a port in use throws to the caller and
            // a Close right after Run finds the listener to stop.
            TcpListener listener = new TcpListener(IPAddress.Any, 9999);
            listener.Start();
            // Stored only after Start succeeds, so a failed Start leaves the field null and Close
            // skips stopping it.
            m_Listener = listener;
            // Started after the field is set, so the accept loop reads an assigned listener.
            m_Thread.Start();
        }

        protected ITransferServerService Server
        {
            get { return m_SocketServer; }
        }

        public void Close()
        {
            // The listener goes first because Stop makes a blocked AcceptSocket throw
            // SocketException, which the accept loop catches before returning.
            KillListener();
            KillThread();
        }

        private void KillListener()
        {
            if (m_Listener == null)
            {
                return;
            }
            m_Listener.Stop();
            // Cleared so that a second Close returns without stopping it again.
            m_Listener = null;
        }

        private void KillThread()
        {
            if (m_Thread == null)
            {
                return;
            }
            m_Thread.Abort();
            m_Thread = null;
        }

        private void WaitForConnection()
        {
            try
            {
                while(true)
                {
                    // Blocks until a client connects; a SocketException here, as after Stop, ends
                    // the loop and the thread without error.
                    Socket connection = m_Listener.AcceptSocket();
                    m_SocketServer.ConnectionRequest(connection, m_Listener);
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }

        /// <summary>
        /// Handlers are attached to the SocketServer rather than kept here, so they see events from
        /// the connections it was given.
        /// </summary>
        event System.EventHandler<ObjectEventArgs> ITransferServerService.MessageReceiving
        {
            add { Server.MessageReceiving += value; }
            remove { Server.MessageReceiving -= value; }
        }

        event System.EventHandler<MessageEventArgs> ITransferServerService.MessageReceived
        {
            add { Server.MessageReceived += value; }
            remove { Server.MessageReceived -= value; }
        }

        event System.EventHandler<ErrorEventArgs> ITransferServerService.Error
        {
            add { Server.Error += value; }
            remove { Server.Error -= value; }
        }

        event System.EventHandler ITransferServerService.Connected
        {
            add { Server.Connected += value; }
            remove { Server.Connected -= value; }
        }

        event System.EventHandler ITransferServerService.Disconnected
        {
            add { Server.Disconnected += value; }
            remove { Server.Disconnected -= value; }
        }

        void ITransferServerService.SendMessage(ITransferObject transferObject)
        {
            Server.SendMessage(transferObject);
        }

        #region IDisposable Members


        public void Dispose()
        {
            // Do not change this code. Put clean-up code in Dispose(bool disposing) above.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
