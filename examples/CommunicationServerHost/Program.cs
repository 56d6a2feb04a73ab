/*
 * Starts a SocketListener, subscribes to its Error and MessageReceiving events through
 * ITransferServerService, and then blocks the main thread forever so the listener keeps serving.
 * Each event is turned into a status line on the console.
 */
using System;
using System.Threading;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;
using CommunicationServerLib;

namespace CommunicationServerHost
{
    /// <summary>
    /// Hosts the SocketListener as the WPF program does, and prints the status that its window
    /// would show. Ctrl+C stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            SocketListener listener = new SocketListener();
            ITransferServerService server = listener;
            server.Error += OnError;
            server.MessageReceiving += OnMessageReceiving;
            listener.Run();
            Status("Ready");
            // The main thread only waits; the process ends when it is stopped from outside, such
            // as with Ctrl+C.
            Thread.Sleep(Timeout.Infinite);
        }

        private static void OnMessageReceiving(object sender, ObjectEventArgs e)
        {
            // Only string payloads are shown; the tests see these as texts such as "Receiving
            // copy.txt".
            if (e.Object is string)
                Status((string)e.Object);
        }

        private static void OnError(object sender, ErrorEventArgs e)
        {
            if (e.Error == null)
                return;

            // An end of stream or an I/O error is shown as Ready rather than as an error. The
            // tests show an EndOfStreamException when a client closes its connection.
            Status(e.Error is System.IO.EndOfStreamException || e.Error is System.IO.IOException ?
                "Ready" :
                string.Format("Error: {0}", e.Error.Message));
        }

        private static void Status(string text)
        {
            Console.WriteLine("Status: {0}", text);
        }
    }
}
