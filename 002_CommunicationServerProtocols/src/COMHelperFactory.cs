/*
 * Picks the ICOMHelper implementation for the running platform, COMHelper on Windows CE and
 * COMHelperPC everywhere else, and passes the path and delete flag through unchanged.
 */
using System;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
    public class COMHelperFactory
    {
        internal static ICOMHelper CreateComHelper(string fileWithPath, bool isDelete = false)
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                return new COMHelper(fileWithPath, isDelete);
            }
            return new COMHelperPC(fileWithPath, isDelete);
        }
    }
}
