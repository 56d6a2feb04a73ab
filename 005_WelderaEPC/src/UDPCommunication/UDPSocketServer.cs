/*
 * Listens for UDP datagrams on port 9999 on a background thread, decodes each one and passes it
 * through a private event to a command parser, whose replies go back either to the sender or to
 * every subnet broadcast address. Start builds the parser, the UdpClient and the worker thread.
 * Stop closes the project and communication server, disposes the parser, ends the loop and closes
 * the client. On Vista or later, broadcast addresses are worked out from the active IPv4
 * interfaces and refreshed when the network changes. Until an interface is found, replies use the
 * limited broadcast address.
 */
#region Using Directives
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Weldera.EPC.Interfaces;
using Weldera.EPC.Interfaces.Events;
using Weldera.EPC.Utilities.OS;
#endregion

namespace Weldera.EPC.UDPCommunication
{
    public class UDPSocketServer : IUDPSocketServer, IDisposable
    {
        #region Private members
        /// <summary>
        /// One client both receives and sends, so replies leave from port 9999; it is null whenever
        /// the server is not open.
        /// </summary>
        private UdpClient m_UdpListener;

        Thread m_WorkerThread;

        /// <summary>
        /// True from Start until Stop; Start returns early while it is set, so a second call
        /// neither binds the port again nor starts a second thread.
        /// </summary>
        bool m_IsOpen;

        // Object that takes care of parsing commands received from the connection.
        ICommandParser m_CommandParser = null;

        /// <summary>
        /// The constructor subscribes OnCommandRecieved, so the parser always sees each command;
        /// handlers added through the interface run alongside it on the listener thread.
        /// </summary>
        event EventHandler<CommandRecievedEventArgs> m_CommandRecieved;

        /// <summary>
        /// Read on the listener thread and written by refreshes that can come from network-change
        /// callbacks; once set to true it is never reset.
        /// </summary>
        volatile bool m_HasFoundNics = false;
        /// <summary>
        /// Starts as the limited broadcast address and is replaced as a whole array, so a reader
        /// gets either the old list or the new one.
        /// </summary>
        string[] m_BroadCastAddresses = new string[] { IPAddress.Broadcast.ToString() };

        #endregion

        #region Initialize/Dispose

        public UDPSocketServer()
        {
            CommandExecutor.VerboseLog("Initializing UDPSocketServer");

            // Before Vista nothing subscribes to network changes, so the default broadcast address
            // is used for the whole lifetime.
            if (OSVersion.IsVistaOrLater)
            {
                // Initialize broadcast addresses for the first time, 
                RefreshBroadcastAddresses();

                // Add listener to NIC card changes
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            this.m_IsOpen = false;
            // Set to true at construction so the loop condition is false until Start clears it.
            StopThread = true;
            m_CommandRecieved += OnCommandRecieved;
            CommandExecutor.VerboseLog("Initializing UDPSocketServer done");
        }

        private void Dispose()
        {
            CommandExecutor.VerboseLog("UDPSocketServer Dispose");
            // The parser handler is removed before Stop, so a datagram that arrives during
            // shutdown is not parsed.
            m_CommandRecieved -= OnCommandRecieved;
            if (OSVersion.IsVistaOrLater)
            {
                // Remove listener to NIC card changes
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            }
            Stop();
        }

        /// <summary>
        /// Starts the service threads
        /// </summary>
        private void Start()
        {
            CommandExecutor.VerboseLog("UDPSocketServer Start");
            if (IsOpen) return;

            // A new parser is created on each Start because Stop disposes the previous one and
            // sets it to null.
            this.m_CommandParser = new CommandParser();
            m_CommandParser.ReplyCreated += OnCommandParserReplyCreated;

            this.m_UdpListener = new UdpClient(9999);
            this.m_IsOpen = true;
            this.m_UdpListener.EnableBroadcast = true;


            // This must be cleared before the thread starts, or ExecuteListener would skip its
            // loop and return at once.
            StopThread = false;
            m_WorkerThread = new Thread(ExecuteListener);
            m_WorkerThread.Name = "UdpRecieveThread";
            m_WorkerThread.IsBackground = true;

            m_WorkerThread.Start();
        }

        /// <summary>
        /// Stops the service threads 
        /// </summary>
        private void Stop()
        {
            CommandExecutor.VerboseLog("UDPSocketServer Stop");
            CommandExecutor.VerboseLog("UDPSocketServer CloseProject");
            // These close calls run on every Stop, even if Start was never called.
            CommandExecutor.CloseProject();
            CommandExecutor.VerboseLog("UDPSocketServer CloseCommunicationServer");
            CommandExecutor.CloseCommunicationServer();
            if (m_CommandParser != null)
            {

                m_CommandParser.ReplyCreated -= OnCommandParserReplyCreated;
                m_CommandParser.Dispose();
                m_CommandParser = null;
            }

            // This is set before the client is closed below. Closing makes the blocking Receive
            // throw; the loop catches that, then sees the flag or the null client and exits, so no
            // join is needed.
            StopThread = true;
            // Thread should die by itself
            if (m_WorkerThread != null)
                if (m_WorkerThread.IsAlive) m_WorkerThread = null;

            if (m_UdpListener != null)
            {
                m_UdpListener.Close();
                m_UdpListener = null;
            }
            this.m_IsOpen = false;
        }

        private bool StopThread { get; set; }

        private readonly static bool IsUnicodeInProjectName = false;

        #endregion

        #region Private methods

        /// <summary>
        /// This is a background thread that listens for udp broadcast messages 
        /// from programmer
        /// </summary>
        private void ExecuteListener()
        {
            // Handles a pending reboot notice once per start. The address only supplies the port:
            // the reply is broadcast to every subnet address on port 9999, not sent to that host
            // alone. If Parse throws, the value is not cleared and the notice is tried again on
            // the next Start.
            if (!string.IsNullOrEmpty(CommandExecutor.SendRebootedTo))
            {
                try
                {
                    IPAddress ipAddress = IPAddress.Parse(CommandExecutor.SendRebootedTo);
                    IPEndPoint clientEndPoint = new IPEndPoint(ipAddress, 9999);
                    CommandExecutor.VerboseLog("UDPSocketServer SendRebootedTo : " + CommandExecutor.SendRebootedTo);
                    // Cleared before sending, so a failed send is not retried.
                    CommandExecutor.SendRebootedTo = string.Empty;
                    BroadcastReply("reply=rebootterminal;status=succeeded", clientEndPoint, false);
                }
                catch (Exception ex)
                {
                    CommandExecutor.VerboseLog("UDPSocketServer SendRebootedTo failed: " + ex.Message);
                }
            }

            CommandExecutor.VerboseLog("UDPSocketServer going into ExecuteListener loop");
            while (!StopThread && m_UdpListener != null)
            {
                try
                {
                    // Receive overwrites this with the sender's address and port, which become the
                    // reply target.
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 9999);
                    byte[] receivedBytes = m_UdpListener.Receive(ref endPoint);
                    
                    // Convert received bytes to string, the part after ";unicode;" is decoded as unicode
                    string receiveString = Encoding.ASCII.GetString(receivedBytes, 0, receivedBytes.Length);
                    
                    // The text up to and including the marker is read as ASCII and the rest as
                    // UTF-16 little-endian. For example, if the marker starts at byte 5,
                    // posOfUnicode becomes 5 + 9 = 14, bytes 0–13 are read as ASCII, and bytes 14
                    // to the end are read as UTF-16.
                    int posOfUnicode = receiveString.IndexOf(";unicode;");
                    if (posOfUnicode >= 0) {
                        CommandExecutor.VerboseLog("UDPSocketServer ExecuteListener reformatting unicode message");
                        posOfUnicode += ";unicode;".Length;
                        receiveString = Encoding.ASCII.GetString(receivedBytes, 0, posOfUnicode);
                        receiveString += Encoding.Unicode.GetString(receivedBytes, posOfUnicode, receivedBytes.Length - posOfUnicode);
                    }
                    // Handlers run on this thread, so the next datagram is not read until parsing
                    // and any reply are done.
                    RaiseCommandRecieved(receiveString, endPoint);
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including the one raised when Stop closes
                    // the client; the loop then checks its condition again.
                    CommandExecutor.VerboseLog("UDPSocketServer ExecuteListener loop threw exception: " + ex.Message);
                }

            }
            CommandExecutor.VerboseLog("ExecuteListener Quit");
        }

        /// <summary>
        /// Called when a command has arrived to the UDP Listener thread 
        /// and is to be parsed.
        /// </summary>
        private void RaiseCommandRecieved(string command, IPEndPoint clientIP)
        {
            if (m_CommandRecieved != null)
            {
                m_CommandRecieved(this, new CommandRecievedEventArgs(command, clientIP));
            }
        }

        private void OnCommandRecieved(object sender, CommandRecievedEventArgs args)
        {
            try
            {
                // A command that fails to parse is only logged and does not stop the listener.
                this.m_CommandParser.Parse(args);
            }
            catch (Exception e)
            {
                CommandExecutor.VerboseLog("UDPSocketServer OnCommandRecieved threw exception: " + e.Message);
            }
        }
        private void OnCommandParserReplyCreated(object sender, ReplyEventArgs e)
        {
            // A reply whose endpoint is the broadcast address goes to every subnet broadcast
            // address; any other reply is sent only to that endpoint.
            if (e.EndPoint.Address==IPAddress.Broadcast) {
                BroadcastReply(e.Reply as string, e.EndPoint, IsUnicodeInProjectName);
            } else 
            {
                SendReply(e.Reply as string, e.EndPoint, IsUnicodeInProjectName);
            }
        }



        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            CommandExecutor.VerboseLog("OnNetworkAvailabilityChanged: IsAvailable="+ e.IsAvailable);
            RefreshBroadcastAddresses();
        }
        private void OnNetworkAddressChanged(object sender, EventArgs e) {
            CommandExecutor.VerboseLog("OnNetworkAddressChanged");
            RefreshBroadcastAddresses();
        }

        private void RefreshBroadcastAddresses()
        {
            // The lock serializes refreshes coming from the constructor, the network-change events
            // and the BroadCastAddresses getter.
            lock (this)
            {
                try
                {
                    // An empty result leaves the previous list and m_HasFoundNics unchanged.
                    IPAddress[] subnetBroadcastAddresses = SubnetBroadcastAddresses;

                    // If there isn't a NIC, the address will be null, which will blow up in the UDPClient.
                    if (subnetBroadcastAddresses.Any())
                    {
                        m_HasFoundNics = true;
                        m_BroadCastAddresses =
                            subnetBroadcastAddresses.Select(ipAddress => ipAddress.ToString()).ToArray();
                        CommandExecutor.VerboseLog("Broadcastadresses: " + string.Join(",", m_BroadCastAddresses));
                    }
                    else
                    {
                        CommandExecutor.VerboseLog("Couldn't find any NICs");
                    }
                }
                catch (Exception ex)
                {
                    CommandExecutor.VerboseLog("Broadcast-investigation failed " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Until an interface has been found, each read retries discovery; after that the cached
        /// list is returned and only network events refresh it.
        /// </summary>
        private string[] BroadCastAddresses
        {
            get
            {
                // If we haven't found any NICs after the last search, try again.
                if (!m_HasFoundNics
                    && OSVersion.IsVistaOrLater)
                {
                    RefreshBroadcastAddresses();
                }
                return m_BroadCastAddresses;
            }
        }

        /// <summary>
        /// Takes each unicast address of each supported interface together with its IPv4 mask;
        /// non-IPv4 addresses give null and are filtered out.
        /// </summary>
        private static IPAddress[] SubnetBroadcastAddresses
        {
            get
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                return adapters
                    .Where(IsNetworkInterfaceSupported)
                    .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                    .Select(unicastIPInformation =>
                                GetSubNetBroadCastAddress(unicastIPInformation.Address,
                                                          unicastIPInformation.IPv4Mask))
                    .Where(ip => ip != null)
                    .ToArray();
            }
        }

        /// <summary>
        /// Only interfaces that are up, can send, support IPv4 and are not loopback are accepted.
        /// </summary>
        private static bool IsNetworkInterfaceSupported(NetworkInterface networkInterface)
        {
            // Prevent reporting loopback interfaces
            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                return false;
            }

            // Do not report interfaces that are not up, i.e both up and not receive-only
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }
            if (networkInterface.IsReceiveOnly)
            {
                return false;
            }

            // Do not report interfaces that don't support IPv4
            if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4))
            {
                return false;
            }

            return true;
        }

        private static IPAddress GetSubNetBroadCastAddress(IPAddress address, IPAddress mask)
        {
            if (address == null
                || address.AddressFamily != AddressFamily.InterNetwork
                || mask == null)
            {
                return null;
            }

            // Any failure in the byte arithmetic returns null, which SubnetBroadcastAddresses
            // filters out.
            try
            {
                byte[] addressBytes = address.GetAddressBytes();
                byte[] maskBytes = mask.GetAddressBytes();

                byte[] broadcastBytes = new byte[maskBytes.Length];

                int i = 0;
                foreach (byte maskByte in maskBytes)
                {
                    broadcastBytes[i] = (byte)((maskByte ^ 255) | (addressBytes[i]));
                    i++;
                }

                return new IPAddress(broadcastBytes);
            }
            catch (Exception)
            {
                // All exceptions are catch exceptions as it is critical that broadcast addresses are calculated.
            }

            return null;
        }

        private void SendReply(string reply, IPEndPoint iPEndPoint, bool isUnicode)
        {
            try
            {
                // Replies are sent as ASCII; a failed send, or a call after Stop has set the
                // client to null, is only logged.
                Byte[] sendBytes = Encoding.ASCII.GetBytes(reply);
                m_UdpListener.Send(sendBytes, sendBytes.Length, iPEndPoint);
            }
            catch (Exception e)
            {
                CommandExecutor.VerboseLog("UDPSocketServer SendReply failed: " + e.Message);
            }
        }
        private void BroadcastReply(string reply, IPEndPoint endpoint, bool sendAsUnicode)
        {
            // Read before the try, so the first call on a machine with no interface found yet also
            // runs a discovery.
            string[] broadCastAddresses = BroadCastAddresses;
            // The try wraps the whole loop, so one failed send skips the remaining addresses.
            try
            {
                foreach (string broadCastAddress in broadCastAddresses)
                {
                    Byte[] sendBytes = Encoding.ASCII.GetBytes(reply);
                    // Only the port of the given endpoint is used; its address is replaced by each
                    // broadcast address.
                    IPEndPoint target = new IPEndPoint(IPAddress.Parse(broadCastAddress), endpoint.Port);
                    m_UdpListener.Send(sendBytes, sendBytes.Length, target);
                }
            }
            catch (Exception ex)
            {
                CommandExecutor.VerboseLog("UDPSocketServer BroadcastReply failed: " + ex.Message);
            }
        }

        #endregion


        #region IUDPSocketServer Members

        void IUDPSocketServer.Start()
        {
            Start();
        }

        void IUDPSocketServer.Stop()
        {
            Stop();
        }

        void IDisposable.Dispose()
        {
            this.Dispose();
        }

        bool IUDPSocketServer.IsOpen
        {
            get { return this.IsOpen; }
        }

        /// <summary>
        /// Subscribers added here receive every parsed command in addition to the built-in parser
        /// handler.
        /// </summary>
        event EventHandler<CommandRecievedEventArgs> IUDPSocketServer.CommandRecieved
        {
            add { this.m_CommandRecieved += value; }
            remove { this.m_CommandRecieved -= value; }
        }

        void IUDPSocketServer.BroadcastReply(string reply, IPEndPoint ipEndPoint, bool sendAsUnicode)
        {
            this.BroadcastReply(reply, ipEndPoint, sendAsUnicode);
        }

        #endregion

        private bool IsOpen
        {
            get
            {
                return m_IsOpen;
            }
        }
    }
}
