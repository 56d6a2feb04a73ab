/*
 * Takes a host and a command word from the arguments and sends one message to port 9999 on that
 * host. For a command, it builds an XML document with CommandParser and wraps it in a Command. For
 * sendfile, it sends a TransferFile instead. After a command, it reads the reply frame and prints
 * its XML; after a file, it prints the name and exits. Usage errors exit with 2.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using CommunicationServer.Protocols;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServerClient
{
    /// <summary>
    /// Sends one command, or one file, to a terminal's communication server on port 9999 and prints
    /// the reply document.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: CommunicationServerClient.exe HOST terminalinfo\n" +
            "       CommunicationServerClient.exe HOST deletefiles FOLDER [KEEP_FILE...]\n" +
            "       CommunicationServerClient.exe HOST transferready|filebackup\n" +
            "       CommunicationServerClient.exe HOST sendfile FILE TARGET_PATH";

        private static int Main(string[] args)
        {
            // With fewer than two arguments there is no host or command word, so the program exits
            // with 2, as it does for an unknown word.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            ITransferObject message;
            switch (args[1])
            {
                case "terminalinfo":
                    // An empty array makes NewCommand's loop, which starts at index 3, add no File
                    // nodes, so only the activeproject folder is asked about.
                    message = new Command(NewCommand(CommandTypes.TerminalInfo, "activeproject", new string[0]));
                    break;
                case "deletefiles":
                    // The whole argument array is passed so that NewCommand can add args[3] and
                    // later entries as files to keep. For example, "HOST deletefiles D a.txt
                    // b.txt" keeps a.txt and b.txt.
                    message = new Command(NewCommand(CommandTypes.DeleteFiles, args[2], args));
                    break;
                case "transferready":
                    // A null folder means the document gets no DirectoryInfo section.
                    message = new Command(NewCommand(CommandTypes.TransferReady, null, null));
                    break;
                case "filebackup":
                    message = new Command(NewCommand(CommandTypes.FileBackup, null, null));
                    break;
                case "sendfile":
                    message = new TransferFile(args[2], args[3]);
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }

            using (TcpClient client = new TcpClient(args[0], 9999))
            {
                NetworkStream stream = client.GetStream();
                message.Send(new BinaryWriter(stream));
                // No reply is read for a file transfer.
                if (message is TransferFile)
                {
                    Console.WriteLine("Sent {0}", message.Name);
                    return 0;
                }

                BinaryReader reader = new BinaryReader(stream);
                // The reply starts with an int32 message type (the tests read it as MessageType).
                // It is dropped here, and the rest is received as a Command.
                reader.ReadInt32();
                // An empty Command whose Receive fills in the document from the stream.
                ITransferObject reply = new Command(null);
                reply.Receive(reader);
                Console.WriteLine(reply.Xml.OuterXml);
            }
            return 0;
        }

        /// <summary>
        /// A command; with a folder, its DirectoryInfo lists that folder and the files to keep
        /// (the arguments after the folder).
        /// </summary>
        private static XmlDocument NewCommand(CommandTypes type, string folder, string[] args)
        {
            CommandParser command = new CommandParser();
            command.CommandType = type;
            if (folder != null)
            {
                command.AddCommand(CommandEnum.DirectoryInfo, CommandDataType.Attribute, "Name", "DirectoryInfo");
                XmlElement folderElement = command.AddNode(command.GetNode("DirectoryInfo", "Name", "DirectoryInfo", true), "Folder", "Name", folder, false);
                // The loop starts at 3 because args[0], args[1] and args[2] are the host, the
                // command word and the folder.
                for (int i = 3; i < args.Length; i++)
                {
                    command.AddNode(folderElement, "File", "Name", args[i], false);
                }
            }
            return command.GetCommandDocument();
        }
    }
}
