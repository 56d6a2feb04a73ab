/*
 * Checks whether a module registers as a COM server, and unregisters it.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces
{
    public interface ICOMHelper : IDisposable
    {
        bool ShouldSelfRegister();

        void SelfUnregister();
    }
}
