/*
 * Event data that carries a received command as an untyped object, together with the endpoint of
 * the client that sent it. Both values are set once, in the constructor.
 */
using System;
using System.Net;

namespace Weldera.EPC.Interfaces.Events
{
    public class CommandRecievedEventArgs : EventArgs
    {
        private object m_Command;

        private IPEndPoint m_EndPoint;

        public CommandRecievedEventArgs(object command, IPEndPoint clientIP)
        {
            m_Command = command;
            m_EndPoint = clientIP;
        }

        public object Command
        {
            get
            { return m_Command; }
        }

        public IPEndPoint ClientIP
        {
            get
            { return m_EndPoint; }
        }
    }
}
