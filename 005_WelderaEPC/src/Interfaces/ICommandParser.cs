/*
 * Turns a received command into an action and raises ReplyCreated with the reply.
 */
using System;
using Weldera.EPC.Interfaces.Events;

namespace Weldera.EPC.Interfaces
{
    public interface ICommandParser : IDisposable
    {
        void Parse(CommandRecievedEventArgs args);

        event EventHandler<ReplyEventArgs> ReplyCreated;
    }
}
