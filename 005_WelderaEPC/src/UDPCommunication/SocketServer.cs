#region Using Directives

using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
#endregion

namespace Weldera.EPC.UDPCommunication
{
    class SocketServer : MessageReceiverBase
    {
        #region Members
        TcpListener m_Listener;
        Thread m_Thread;
        Socket m_Socket;
        #endregion

        #region Function members
        /// <summary>
        /// This is called by callback method from TcpListener so it`s a new thread
        /// </summary>
        internal void ConnectionRequest(Socket socket, TcpListener listener)
        {
            CommandExecutor.VerboseLog("SocketServer ConnectionRequest");
            m_Socket = socket;
            m_Listener = listener;


            ThreadStart myThreadDelegate = new ThreadStart(Execute);
            m_Thread = new Thread(myThreadDelegate);
            m_Thread.Name = "SocketServerBackground";
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>
        /// This is a background thread that executes all the messages received from the client
        /// </summary>
        private void Execute()
        {
            CommandExecutor.VerboseLog("SocketServer SocketServerBackground thread");
            m_Listener.Start();
            Stream stream = new NetworkStream(m_Socket);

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
                m_Socket.Close();

                FireDisconnected("");
            }
        }

        #endregion
    }
}
