/*
 * Reports a service's errors and the moments it connects and disconnects.
 */
using System;
using System.IO;

namespace Weldera.EPC.Interfaces
{
    public interface ITargetControlService
    {
        event EventHandler<ErrorEventArgs> Error;

        event EventHandler Connected;

        event EventHandler Disconnected;
    }
}
