/*
 * Accepts TCP connections on port 9999 on all interfaces in a background thread and hands each
 * accepted socket, together with the listener, to a SocketServer. Run starts the thread; Close,
 * also reached through Dispose, stops the listener, which makes the blocked accept throw a
 * SocketException that ends the loop, then aborts the thread. The ITargetControlService events
 * have empty accessors, so subscribers are never called.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Weldera.EPC.Interfaces;

namespace Weldera.EPC.UDPCommunication
{
    public class SocketListener : ITargetControlService, IDisposable
    {
        private Thread m_Thread;
        private TcpListener m_Listener;
        private readonly SocketServer m_SocketServer;

        public SocketListener()
        {
            CommandExecutor.VerboseLog("SocketListener initializing");
            m_SocketServer = new SocketServer();
            m_Thread = new Thread(WaitForConnection);
            // A background thread does not keep the process alive.
            m_Thread.IsBackground = true;
        }

        public void Run()
        {
            CommandExecutor.VerboseLog("SocketListener Run");
            // A Thread can be started only once, so a second Run throws.
            m_Thread.Start();
        }

        public void Close()
        {
            CommandExecutor.VerboseLog("SocketListener Close");
            // Stopping the listener first unblocks AcceptSocket; the abort then ends the thread if
            // it is still running.
            KillListener();
            KillThread();
        }

        private void KillListener()
        {
            CommandExecutor.VerboseLog("SocketListener KillListener");
            if (m_Listener == null)
                return;
            m_Listener.Stop();
            m_Listener = null;
        }

        private void KillThread()
        {
            CommandExecutor.VerboseLog("SocketListener KillThread");
            if (m_Thread == null)
                return;
            m_Thread.Abort();
            m_Thread = null;
        }

        private void WaitForConnection()
        {
            CommandExecutor.VerboseLog("SocketListener WaitForConnection");
            // Created on the worker thread, so m_Listener is null until the thread runs and a
            // Close before that finds nothing to stop.
            m_Listener = new TcpListener(IPAddress.Any, 9999);
            try
            {
                while (true)
                {
                    // Called on every pass; on a listener that is already started it has no
                    // effect.
                    m_Listener.Start();
                    CommandExecutor.VerboseLog("SocketListener got connection");
                    var clientSocket = m_Listener.AcceptSocket();
                    CommandExecutor.VerboseLog("SocketListener accepted socket");
                    // The next connection is not accepted until ConnectionRequest returns.
                    m_SocketServer.ConnectionRequest(clientSocket, m_Listener);
                    CommandExecutor.VerboseLog("SocketListener handled connection");
                }
            }
            catch (SocketException ex)
            {
                // Reached when Close stops the listener or the port cannot be bound; either way
                // the thread ends here.
                CommandExecutor.VerboseLog("SocketListener WaitForConnection got socketexception: " + ex.Message);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CommandExecutor.VerboseLog("SocketListener Dispose");
                Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        event EventHandler<System.IO.ErrorEventArgs> ITargetControlService.Error
        {
            add { }
            remove { }
        }

        event EventHandler ITargetControlService.Connected
        {
            add { }
            remove { }
        }

        event EventHandler ITargetControlService.Disconnected
        {
            add { }
            remove { }
        }
    }
}
