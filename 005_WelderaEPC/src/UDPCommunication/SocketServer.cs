#region Using Directives

using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
#endregion

namespace Weldera.EPC.UDPCommunication
{
    /// <summary>
    /// Hands one accepted TCP connection to its own background worker, which receives messages
    /// until the stream ends or fails.
    /// </summary>
    class SocketServer : MessageReceiverBase
    {
        #region Members
        TcpListener m_Listener;
        Thread m_Thread;
        #endregion

        #region Function members
        /// <summary>
        /// This is called by callback method from TcpListener so it`s a new thread
        /// </summary>
        internal void ConnectionRequest(Socket socket, TcpListener listener)
        {
            CommandExecutor.VerboseLog("SocketServer ConnectionRequest");
            m_Listener = listener;


            // Each worker is handed its own socket, so a later connection can't take the place of
            // an earlier one.
            m_Thread = new Thread(() => Execute(socket));
            m_Thread.Name = "SocketServerBackground";
            // A background thread does not keep the process alive once the foreground threads have
            // ended.
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>
        /// This is a background thread that executes all the messages received from the client
        /// </summary>
        private void Execute(Socket socket)
        {
            CommandExecutor.VerboseLog("SocketServer SocketServerBackground thread");
            m_Listener.Start();
            Stream stream = new NetworkStream(socket);

            // The writer is set up before the connection is signalled, so connected handlers find
            // it in place.
            SetupBinaryWriter(stream);

            FireConnected();

            try
            {
                ReceiveMessage(stream);

            }
            catch (IOException ioexc)
            {
                CommandExecutor.VerboseLog("SocketServer ReceiveMessage ioexception: " + ioexc.Message);
            }
            catch (Exception exc)
            {
                CommandExecutor.VerboseLog("SocketServer ReceiveMessage exception: " + exc.Message);
            }
            finally
            {
                CommandExecutor.VerboseLog("SocketServer SocketServerBackground closing socket ");
                socket.Close();

                FireDisconnected("");
            }
        }

        #endregion
    }
}
