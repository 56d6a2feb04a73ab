/*
 * Event data that pairs an untyped reply object with the endpoint it relates to. Both values are
 * fixed at construction and are read-only.
 */
using System;
using System.Net;

namespace Weldera.EPC.Interfaces.Events
{
    public class ReplyEventArgs : EventArgs
    {
        private Object m_Reply;

        private IPEndPoint m_EndPoint;

        public ReplyEventArgs(object reply, IPEndPoint endPoint)
        {
            m_Reply = reply;

            m_EndPoint = endPoint;
        }

        public object Reply
        {
            get
            { return m_Reply; }
        }

        public IPEndPoint EndPoint
        {
            get
            { return m_EndPoint; }
        }
    }
}
