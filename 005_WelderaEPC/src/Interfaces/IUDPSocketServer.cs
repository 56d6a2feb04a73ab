/*
 * Receives datagram commands between Start and Stop, raises CommandRecieved for each, and sends
 * replies to an end point.
 */
using System;
using System.Net;
using Weldera.EPC.Interfaces.Events;

namespace Weldera.EPC.Interfaces
{
    public interface IUDPSocketServer : IDisposable
    {
        void Start();

        void Stop();

        bool IsOpen { get; }

        event EventHandler<CommandRecievedEventArgs> CommandRecieved;

        void BroadcastReply(string reply, IPEndPoint ipEndPoint, bool sendAsUnicode);
    }
}
