/*
 * Handles one command datagram at a time: Parse splits off the project path, picks the command
 * value, runs it through CommandExecutor and raises ReplyCreated with the reply. An exception from
 * a command is logged and reported as failed instead of being thrown. Choosing the reply address
 * queries the machine's network interfaces on every reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Weldera.EPC.Extensions;
using Weldera.EPC.Interfaces;
using Weldera.EPC.Interfaces.Events;

namespace Weldera.EPC.UDPCommunication
{
    /// <summary>
    /// Parses a datagram "command=NAME[;key=value...]", where the text after ";unicode;" is the
    /// project path, carries the command out and creates the reply
    /// "reply=NAME;status=succeeded|failed". The reply goes to the sender, or is broadcast on the
    /// sender's port when the sender is in none of this machine's subnets.
    /// </summary>
    public class CommandParser : ICommandParser
    {
        private const string UnicodeMarker = ";unicode;";

        public event EventHandler<ReplyEventArgs> ReplyCreated;

        public void Parse(CommandRecievedEventArgs args)
        {
            string text = (string)args.Command;
            CommandExecutor.VerboseLog("CommandParser received: " + text);

            string projectPath = string.Empty;
            // Everything after the first marker belongs to the path, even semicolons or equal
            // signs, so it is cut off before the pairs are split. For
            // "command=startproject;unicode;p;q" the path is "p;q".
            int unicodeStart = text.IndexOf(UnicodeMarker, StringComparison.Ordinal);
            if (unicodeStart >= 0)
            {
                projectPath = text.Substring(unicodeStart + UnicodeMarker.Length);
                text = text.Substring(0, unicodeStart);
            }

            // Each part splits at its first equal sign only, so values may contain one. Parts
            // without an equal sign are skipped, and the first part whose key is exactly "command"
            // wins.
            string command = text.Split(';')
                                 .Select(pair => pair.Split(new[] { '=' }, 2))
                                 .Where(pair => pair.Length == 2 && pair[0] == "command")
                                 .Select(pair => pair[1])
                                 .FirstOrDefault();
            // Without a command no reply is sent at all.
            if (command == null)
            {
                return;
            }

            bool succeeded;
            try
            {
                succeeded = Execute(command, projectPath, args.ClientIP);
            }
            catch (Exception exception)
            {
                CommandExecutor.VerboseLog(string.Format("CommandParser {0} failed: {1}", command, exception.Message));
                succeeded = false;
            }
            if (command == "rebootterminal" && succeeded)
            {
                // The success reply is sent once the service has started again.
                return;
            }

            // Unknown commands arrive here as failed. For "closeproject" the reply is
            // "reply=closeproject;status=succeeded".
            OnReplyCreated(string.Format("reply={0};status={1}", command, succeeded ? "succeeded" : "failed"), args.ClientIP);
        }

        private static bool Execute(string command, string projectPath, IPEndPoint sender)
        {
            switch (command)
            {
                case "startproject":
                    CommandExecutor.StartProject(projectPath);
                    return true;
                case "closeproject":
                    CommandExecutor.CloseProject();
                    return true;
                case "closecommunicationserver":
                    CommandExecutor.CloseCommunicationServer();
                    return true;
                case "rebootterminal":
                    // The sender's address is written to the file first, so it survives the reboot
                    // that follows.
                    CommandExecutor.SendRebootedTo = sender.Address.ToString();
                    CommandExecutor.Reboot();
                    return true;
                // Names are matched exactly and with case, so "StartProject" falls here.
                default:
                    return false;
            }
        }

        private void OnReplyCreated(string reply, IPEndPoint sender)
        {
            IPEndPoint endPoint = IsInThisMachinesSubnets(sender.Address)
                ? sender
                : new IPEndPoint(IPAddress.Broadcast, sender.Port);

            EventHandler<ReplyEventArgs> replyCreated = ReplyCreated;
            if (replyCreated != null)
            {
                replyCreated(this, new ReplyEventArgs(reply, endPoint));
            }
        }

        private static bool IsInThisMachinesSubnets(IPAddress address)
        {
            // Each local IPv4 address and its mask are passed to IsInSameSubnet, and one match is
            // enough.
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                                   .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                                   .Any(unicast => address.IsInSameSubnet(unicast.Address, unicast.IPv4Mask));
        }

        public void Dispose()
        {
        }
    }
}
