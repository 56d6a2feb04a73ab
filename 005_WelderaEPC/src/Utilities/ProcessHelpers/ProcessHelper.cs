using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;

namespace Weldera.EPC.Utilities.ProcessHelpers
{
    /// <summary>
    /// Finds the process that shows that a user is logged on (winlogon unless appSettings
    /// UserSessionIndicatorProcess names another).
    /// </summary>
    public static class ProcessHelper
    {
        public static string UserSessionIndicatorProcess
        {
            get { return ConfigurationManager.AppSettings["UserSessionIndicatorProcess"] ?? "winlogon"; }
        }

        public static bool IsAnyUserSessionStarted()
        {
            return Process.GetProcessesByName(UserSessionIndicatorProcess).Length > 0;
        }

        /// <summary>
        /// The id of the indicator process in the lowest user session, or -1 when none runs.
        /// </summary>
        public static int GetWindowLogonPidWithLowestUserSessionId()
        {
            Process process = Process.GetProcessesByName(UserSessionIndicatorProcess)
                                     .OrderBy(candidate => candidate.SessionId)
                                     .FirstOrDefault();
            return process == null ? -1 : process.Id;
        }

        /// <summary>
        /// The running process with that id, or null when it is gone.
        /// </summary>
        public static Process GetProcess(int pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
