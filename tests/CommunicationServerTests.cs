/*
 * Runs a live SocketListener on port 9999, subscribed the way the host subscribes. The test checks
 * that a second listener cannot take the port, sends a TerminalInfo command and reads the reply,
 * and sends a file. It then closes the client and waits for the listener's Error event. The
 * handlers run off the test thread, so they report through a locked list and wait handles that the
 * test waits on with timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using CommunicationServer.Protocols;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;
using CommunicationServerLib;
using Xunit;
using ErrorEventArgs = CommunicationServer.Protocols.Interfaces.Events.ErrorEventArgs;

namespace Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel, so they do not compete for port 9999.
    /// </summary>
    [CollectionDefinition("Port 9999", DisableParallelization = true)]
    public class Port9999Collection
    {
    }

    [Collection("Port 9999")]
    public class CommunicationServerTests
    {
        private static TcpClient Connect()
        {
            // The listener may not accept connections at once. Connecting is tried up to 51 times,
            // 100 ms apart, about 5 seconds in all, and the last failure is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", 9999);
                }
                catch (SocketException)
                {
                    if (attempt == 50)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void TheListenerAnswersCommandsReceivesFilesAndReportsTheClientsClose()
        {
            string folder = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(Path.GetTempPath(), "server-tests-source-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(source, "file contents");
            var statuses = new List<string>();
            var received = new AutoResetEvent(false);
            var closed = new ManualResetEvent(false);
            Exception error = null;

            // Subscribed as the App subscribes.
            SocketListener listener = new SocketListener();
            ITransferServerService server = listener;
            // The list is locked because the event is raised on a listener thread while the test
            // thread reads the list later.
            server.MessageReceiving += (sender, e) => { lock (statuses) statuses.Add((string)e.Object); };
            server.MessageReceived += (sender, e) => received.Set();
            // Any error sets closed; error is written before Set, so it can be read once WaitOne
            // returns.
            server.Error += (sender, e) => { error = e.Error; closed.Set(); };
            listener.Run();
            try
            {
                // A second listener finds the port in use and tells its caller.
                using (SocketListener second = new SocketListener())
                {
                    // The using block still disposes the second listener after Run throws.
                    Assert.Throws<SocketException>(() => second.Run());
                }

                using (TcpClient client = Connect())
                {
                    var writer = new BinaryWriter(client.GetStream());
                    var reader = new BinaryReader(client.GetStream());
                    var command = new CommandParser();
                    command.CommandType = CommandTypes.TerminalInfo;
                    ((ITransferObject)new Command(command.GetCommandDocument())).Send(writer);

                    // A reply frame starts with an int32 message type, read here before the
                    // Command body.
                    Assert.Equal(MessageType.Command, (MessageType)reader.ReadInt32());
                    ITransferObject reply = new Command(null);
                    reply.Receive(reader);
                    XmlDocument replyDocument = reply.Xml;
                    Assert.Equal("TerminalInfo", replyDocument.DocumentElement.GetAttribute("ResponseType"));
                    Assert.Equal("PC", new CommandParser(ref replyDocument).TerminalInfo.TerminalBrandName);
                    // MessageReceived fires once the server has handled the command. The
                    // AutoResetEvent resets after each wait, so the next wait is for the file.
                    Assert.True(received.WaitOne(5000));

                    // The test does not create the target folder, so reading the copy back also
                    // shows that the server creates the folder.
                    new TransferFile(source, Path.Combine(folder, "copy.txt")).Send(writer);
                    Assert.True(received.WaitOne(5000));
                    Assert.Equal("file contents", File.ReadAllText(Path.Combine(folder, "copy.txt")));
                }

                // Leaving the using block closes the client, which the listener reports through
                // Error as an end of stream.
                Assert.True(closed.WaitOne(5000));
                Assert.IsType<EndOfStreamException>(error);
                // The statuses must arrive in this order: one for the command, then one for the
                // file.
                Assert.Equal(new[] { "Sending terminal info", "Receiving copy.txt" }, statuses);
            }
            finally
            {
                // Closing the listener frees the port for the next test in the collection.
                listener.Close();
                File.Delete(source);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
