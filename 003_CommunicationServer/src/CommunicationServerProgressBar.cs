/*
 * Code-behind for a window that shows a status line and an endlessly cycling progress value, both
 * exposed as dependency properties for binding. SetStatus formats text as "Status: {0}" and
 * applies it through the window's dispatcher, so any thread can call it. A timer started in the
 * constructor steps Progress from 0 to 100, then wraps it to 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace CommunicationServer
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public partial class CommunicationServerProgressBar
    {
        #region [ Members ]

        // Fields
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(string), typeof(CommunicationServerProgressBar), new UIPropertyMetadata("Status: Ready"));
        /// <summary>
        /// Kept within 0..100 by OnTimer, which wraps 100 back to 0.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(CommunicationServerProgressBar), new UIPropertyMetadata(0));
        private const string StatusString = "Status: {0}";
        private const string StatusReady = "Ready";
        /// <summary>
        /// Held in a field so the timer stays referenced and keeps ticking.
        /// </summary>
        private readonly Timer m_Timer;

        #endregion

        #region [ Constructors ]

        public CommunicationServerProgressBar()
        {
            InitializeComponent();

            m_Timer = new Timer(OnTimer);
            // The first tick comes after 300 ms, then one every 100 ms; 101 steps per cycle make a
            // full sweep about 10.1 s.
            m_Timer.Change(300, 100);

            // Produces "Status: Ready", the same text as the registered default.
            SetStatus(StatusReady);
        }

        #endregion

        #region [ Properties ]

        public string Status
        {
            get
            {
                return (string)GetValue(StatusProperty);
            }
            set
            {
                SetValue(StatusProperty, value);
            }
        }

        public int Progress
        {
            get
            {
                return (int)GetValue(ProgressProperty);
            }
            set
            {
                SetValue(ProgressProperty, value);
            }
        }

        #endregion

        #region [ Methods ]

        internal void SetStatus(string value)
        {
            // Invoke blocks the caller until the UI thread has applied the new text.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                Status = string.Format(StatusString, value);
            }));
        }

        private void OnTimer(object state)
        {
            // Timer callbacks run on pool threads, so the dependency property changes on the
            // dispatcher thread; for example, 99 goes to 100, then 0.
            m_ProgressBar.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (Progress == 100)
                    Progress = 0;
                else
                    Progress++;
            }));
        }

        #endregion
    }
}
