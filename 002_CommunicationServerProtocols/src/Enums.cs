/*
 * Codes the protocol and its helpers share. Members have implicit values, so their order fixes the
 * numbers; for example TransferFile is the Int32 1 on the wire.
 */
using System;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// The Int32 that starts every message on the connection.
    /// </summary>
    public enum MessageType
    {
        Command,
        TransferFile,
        TransferMemoryStreamFile
    }

    public enum CommandTypes
    {
        None,
        Response,
        TerminalInfo,
        DeleteFiles,
        TransferReady,
        FileBackup
    }

    public enum CommandEnum
    {
        UninstallCab,
        TerminalSettings,
        DirectoryInfo,
        FontLinkData,
        Success,
        Error
    }

    public enum CommandDataType
    {
        Attribute,
        ChildNode
    }

    [Flags]
    public enum LoadLibraryFlags : uint
    {
        /// <summary>
        /// Passed to LoadLibraryExW, which then maps a module without resolving its imports.
        /// </summary>
        DONT_RESOLVE_DLL_REFERENCES = 0x00000001
    }
}
