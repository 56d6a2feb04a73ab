/*
 * Runs as a Windows service that, on start, launches two background tasks: one builds and starts a
 * UDP socket server, the other polls until a user session exists, optionally starts the configured
 * project, then watches the winlogon process and starts the same cycle again when it exits. One
 * cancellation token source is shared by both tasks and OnStop; cancelling it wakes the polling
 * waits and stops new cycles. A write lock guards the server field and m_Started, so creation in
 * the UDP task and teardown in OnStop cannot overlap.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using System.ServiceModel;
using Weldera.EPC.UDPCommunication;
using Weldera.EPC.Interfaces;
using Weldera.EPC.Utilities.ProcessHelpers;

namespace Weldera.EPC.TargetControlService
{
    public class TargetControlService : System.ServiceProcess.ServiceBase
    {
        private IContainer components = null;

        private ServiceHost m_ServiceHost = null;
		/// <summary>
		/// Milliseconds between checks for a user session in AwaitUserSession.
		/// </summary>
		private const int PollTime = 2000;
	    private const int PollTimeSessionDeath = 5000;
		/// <summary>
		/// Set by CreateUDPServer and cleared by KillUDPServer, both reached here only while the
		/// write lock is held.
		/// </summary>
		private volatile IUDPSocketServer m_UDPSocketServer = null;
	    /// <summary>
	    /// Replaced each time a login cycle starts, so OnStop waits only on the most recent cycle's
	    /// task.
	    /// </summary>
	    private Task m_ProjectStartTask;
		/// <summary>
		/// True only after the server was created and started without throwing; OnStop reads it
		/// under the lock to decide whether to tear the server down.
		/// </summary>
		private volatile bool m_Started = false;
	    /// <summary>
	    /// Limit in milliseconds for each of OnStop's two waits, on the login task and on the write
	    /// lock, so stopping can take about 4 seconds.
	    /// </summary>
	    private const int TaskWaitTime = 2000;
	    private readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();
	    /// <summary>
	    /// Only the write side is used, as an exclusive lock; with NoRecursion a thread entering it
	    /// twice gets a LockRecursionException.
	    /// </summary>
	    private readonly ReaderWriterLockSlim m_ReaderWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Extra delay in milliseconds, applied only when the service had to wait for a login,
        /// before the project is started.
        /// </summary>
        private const int TimeBeforeDesktopAppears = 5000;

	    public TargetControlService()
        {
            CommandExecutor.VerboseLog("Initializing");
            InitializeComponent();
            CommandExecutor.VerboseLog("Initialize finnished");
        }

        protected override void OnStart(string[] args)
        {
            CommandExecutor.VerboseLog("*************************Starting TargetControlServer*************************");
            // The two tasks run independently; the login cycle does not wait for the UDP server to
            // be up.
            StartUdpServerTask();
            StartupProjectOnLoginTask();
            CommandExecutor.VerboseLog("*************************TargetControlServer tasks started*************************");
        }

        private void StartUdpServerTask()
        {
		    CommandExecutor.VerboseLog("Starting Udp-Task");
		    // The task is not stored, so OnStop coordinates with it through the lock and m_Started
		    // rather than by waiting on it.
		    Task.Factory.StartNew(StartupUdpServer);
		    CommandExecutor.VerboseLog("Udp-Task created");
		}

        private void StartupProjectOnLoginTask()
        {
		    CommandExecutor.VerboseLog("Starting Application spawning task");
		    m_ProjectStartTask = Task.Factory.StartNew(StartupProjectOnLogin, TaskCreationOptions.LongRunning);
		    CommandExecutor.VerboseLog("Application spawning task started");
		}

        private void StartupUdpServer()
        {
	        CommandExecutor.VerboseLog("CreateUDPServer");
	        m_ReaderWriterLock.EnterWriteLock();
	        try
	        {
	            // An OnStop that came first has cancelled, and a server made now would never be
	            // torn down.
	            if (m_CancellationTokenSource.IsCancellationRequested) return;
	            // If this throws, m_Started stays false and OnStop skips KillUDPServer.
	            CreateUDPServer();
	            m_Started = true;
	        }
	        catch (Exception e)
	        {
	            CommandExecutor.VerboseLog("Error in starting UDPServer: " + e.Message);
	            return;
	        }
	        finally
	        {
	            m_ReaderWriterLock.ExitWriteLock();
	        }
	        CommandExecutor.VerboseLog("CreateUDPServer done");
	    }

        /// <summary>
        /// One login cycle: wait for a session, an optional settle delay, start the project, then
        /// arrange the next cycle for when winlogon exits; cancellation during either wait ends it
        /// without starting anything.
        /// </summary>
        private void StartupProjectOnLogin()
        {
            CommandExecutor.VerboseLog("Starting poll of user log in");
            CommandExecutor.VerboseLog("Creating token");
            var token = m_CancellationTokenSource.Token;
            bool inRestartMode;
            if (AwaitUserSession(token, out inRestartMode)) return;

            CommandExecutor.VerboseLog("User session started. Requesting process id for the session");
            // This pid is the one watched later to detect logout.
            var winlogonPid = ProcessHelper.GetWindowLogonPidWithLowestUserSessionId();

            // Restart mode means at least one check found no session, so the desktop gets time to
            // appear; if a session already existed, the project starts at once.
            if (inRestartMode)
            {
                if (InitialWait(token)) return;
            }

            StartProjectIfConfigured(winlogonPid);
            AwaitWinLogonDeath(winlogonPid);
        }

        /// <summary>
        /// Checks, then waits PollTime, until a session exists, and returns true if cancelled
        /// during a wait. Sessions first seen on the fourth check mean three waits, about 6
        /// seconds, with inRestartMode true; the log line prints only on the first failed check.
        /// </summary>
        private static bool AwaitUserSession(CancellationToken token, out bool inRestartMode)
        {
            inRestartMode = false;
            CommandExecutor.VerboseLog("Start IsAnyUserSessionStarted loop");
            while (!ProcessHelper.IsAnyUserSessionStarted())
            {
                if (!inRestartMode)
                    CommandExecutor.VerboseLog("No user sessions started yet");
                inRestartMode = true;
                // WaitOne returns true when the token is cancelled, false when the timeout passes.
                if (token.WaitHandle.WaitOne(PollTime)) return true;
            }
            return false;
        }

        private static bool InitialWait(CancellationToken token)
        {
            CommandExecutor.VerboseLog("Giving time for desktop to appear");
            if (token.WaitHandle.WaitOne(TimeBeforeDesktopAppears)) return true;
            return false;
        }

        private static void StartProjectIfConfigured(int winLogonPid)
        {
            CommandExecutor.VerboseLog("Evaluating if project should be started");
            if (CommandExecutor.ShouldStartProject)
            {
                CommandExecutor.VerboseLog(string.Format("Service startup sequence is starting project on {0} pid {1}", ProcessHelper.UserSessionIndicatorProcess, winLogonPid));
                try
                {
                    // Errors are logged and swallowed, so the cycle still goes on to watch
                    // winlogon.
                    CommandExecutor.StartProject("");
                }
                catch (Exception ex)
                {
                    CommandExecutor.VerboseLog("Error on project start: " + ex.Message);
                }
            }
            else
            {
                CommandExecutor.VerboseLog("No project downloaded to be started");
            }
        }

        /// <summary>
        /// Does not block: the Exited handler starts the next cycle on a thread-pool thread, so the
        /// current login task ends right after this. If the process is not found, the next cycle
        /// starts at once.
        /// </summary>
        private void AwaitWinLogonDeath(int winLogonPid)
        {
            CommandExecutor.VerboseLog("Awaiting the termination of user login pid " + winLogonPid);

            var winLogonProcess = ProcessHelper.GetProcess(winLogonPid);
            if (winLogonProcess != null)
            {
                // Without this, Exited is never raised.
                winLogonProcess.EnableRaisingEvents = true;
                winLogonProcess.Exited += (sender, args) =>
                {
                    winLogonProcess.Dispose();
                    ReStartupProjectOnLoginTask(winLogonPid);
                };
            }
            else
            {
                ReStartupProjectOnLoginTask(winLogonPid);
            }
        }

        private void ReStartupProjectOnLoginTask(int winLogonPid)
        {
            CommandExecutor.VerboseLog("User session considered logged out, winlogon-process with pid " + winLogonPid + " terminated");
            // Once OnStop has cancelled, no new cycle starts.
            if (m_CancellationTokenSource.IsCancellationRequested) return;
            // The new task overwrites m_ProjectStartTask.
            StartupProjectOnLoginTask();
        }

        /// <summary>
        /// Cancelling first wakes any waiting loop and blocks new cycles; the write lock then keeps
        /// teardown from running while StartupUdpServer is creating the server. If the lock is not
        /// obtained within TaskWaitTime, teardown is skipped.
        /// </summary>
        protected override void OnStop()
        {
            CommandExecutor.VerboseLog("Stopping");
            m_CancellationTokenSource.Cancel();
            if (!m_ProjectStartTask.Wait(TaskWaitTime))
            {
                CommandExecutor.VerboseLog("Project start-task didn't complete");
            }

			if(m_ReaderWriterLock.TryEnterWriteLock(TimeSpan.FromMilliseconds(TaskWaitTime)))
			{
				if(m_Started)
				{
					CommandExecutor.VerboseLog("KillUDPServer");
					KillUDPServer();
				}

				m_ReaderWriterLock.ExitWriteLock();
			}
        }

        private void CreateUDPServer()
        {
            if (m_UDPSocketServer != null)
            {
                KillUDPServer();
            }

            m_UDPSocketServer = new UDPSocketServer();
			m_UDPSocketServer.Start();
        }

        private void KillUDPServer()
        {
            // A second call does nothing, since the field is already null.
            if (m_UDPSocketServer == null) return;

            m_UDPSocketServer.Stop();

            m_UDPSocketServer.Dispose();
            m_UDPSocketServer = null;
        }

        private void CreateWCFService()
        {
            if (m_ServiceHost != null)
            {
                m_ServiceHost.Close();
            }
        }

        private void KillWCFService()
        {
            if (m_ServiceHost == null) return;

            m_ServiceHost.Close();
            m_ServiceHost = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing); // call the base method
        }

        private void InitializeComponent()
        {
            ServiceName = "TargetControlService";
        }
    }
}
