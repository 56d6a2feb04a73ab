/*
 * Runs a single-instance WPF process that hosts a socket listener and shows its activity in a
 * progress window. OnStartup first claims a named mutex through CheckInstance. Only the first
 * process builds the window, starts the listener through CreateListener and shows the window; any
 * later process shuts down at once. Listener events reach the window through the write-only Status
 * property. OnExit detaches the three handlers before closing and disposing the listener, then
 * clears the shared field.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using CommunicationServerLib;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer
{
    public partial class App
    {
        /// <summary>
        /// Passed to SetErrorMode so that Windows hands critical errors to the process instead of
        /// showing its own error dialog.
        /// </summary>
        private const int SEM_FAILCRITICALERRORS = 0x0001;
        /// <summary>
        /// CreateListener sets this field and OnExit tears it down; OnExit casts it back to
        /// SocketListener to close and dispose it.
        /// </summary>
        private static ITransferServerService m_Listener;
        private static CommunicationServerProgressBar m_CommunicationServerProgressBar;

        /// <summary>
        /// Only the numeric value is compared: 183 is the Win32 code left when a named mutex
        /// already exists.
        /// </summary>
        [Flags]
        public enum CREATEMUTEX : int
        {
            ERROR_ALREADY_EXISTS = 183,
        }

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the code that CreateMutex left,
        /// which CheckInstance relies on.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateMutex", SetLastError = true)]
        private static extern int CreateMutex(IntPtr lpMutexAttributes, Boolean bInitialOwner, string lpName);

        [DllImport("kernel32.dll")]
        public static extern uint SetErrorMode(uint uMode);

        protected override void OnStartup(StartupEventArgs e)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetErrorMode(SEM_FAILCRITICALERRORS);

            // Create an instance.
            if (!CheckInstance())
            {
                try
                {
                    // The window exists before the listener starts, so Status has a target when
                    // the first event arrives.
                    m_CommunicationServerProgressBar = new CommunicationServerProgressBar();
                    CreateListener();
                    m_CommunicationServerProgressBar.Show();
                }
                catch (Exception ex)
                {
                    // Without a listener there is nothing to show: the process ends, and so
                    // releases the instance name.
                    MessageBox.Show(ex.Message);
                    Shutdown();
                }
            }
            else
            {
                // Only one process.
                Shutdown();
            }
        }

        /// <summary>
        /// When a later instance shut down without creating a listener, m_Listener is null here and
        /// the resulting exception is caught below.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                try
                {
                    // Turn off listener.
                    m_Listener.Error -= OnListenerMessageError;
                    m_Listener.MessageReceiving -= OnListenerMessageReceiving;
                    m_Listener.MessageReceived -= OnListenerMessageReceived;
                    ((SocketListener)m_Listener).Close();
                    ((SocketListener)m_Listener).Dispose();
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                m_Listener = null;
            }

            base.OnExit(e);
        }

        private static bool CheckInstance()
        {
            // Create one instance unless it is already created.
            CreateMutex(IntPtr.Zero, true, "CommunicationServer");
            // The handle is not kept, so the mutex stays held until this process exits; true means
            // another process already owns the name.
            return Marshal.GetLastWin32Error() == (int)CREATEMUTEX.ERROR_ALREADY_EXISTS;
        }

        private static void CreateListener()
        {
            // Open Connection.
            SocketListener listener = new SocketListener();
            m_Listener = listener;
            m_Listener.Error += OnListenerMessageError;
            m_Listener.MessageReceiving += OnListenerMessageReceiving;
            m_Listener.MessageReceived += OnListenerMessageReceived;
            // Handlers are attached before Run, so events raised once the listener runs reach
            // them.
            listener.Run();
        }

        /// <summary>
        /// Non-string payloads are ignored; a string x shows as "Status: x".
        /// </summary>
        private static void OnListenerMessageReceiving(object sender, ObjectEventArgs e)
        {
            // Display to the screen.
            if (e.Object is string)
                Status = e.Object as string;
        }

        private static void OnListenerMessageReceived(object sender, MessageEventArgs e)
        {
        }

        /// <summary>
        /// A null error leaves the status unchanged. IOException and its subtype
        /// EndOfStreamException show "Ready"; any other error shows its message, so message "T"
        /// becomes "Status: Error: T".
        /// </summary>
        private static void OnListenerMessageError(object sender, ErrorEventArgs e)
        {
            if (e.Error == null)
                return;

            Status =
                e.Error is System.IO.EndOfStreamException || e.Error is System.IO.IOException ?
                "Ready" :
                string.Format("Error: {0}", e.Error.Message);
        }

        /// <summary>
        /// Forwards to SetStatus, which marshals to the UI thread, so listener handlers can set it
        /// from any thread.
        /// </summary>
        private static string Status
        {
            set
            {
                m_CommunicationServerProgressBar.SetStatus(value);
            }
        }
    }
}
