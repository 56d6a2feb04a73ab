using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Weldera.EPC.UDPCommunication
{
    /// <summary>
    /// Carries out what the service is asked to do: start and close the terminal's project, close
    /// the communication server, reboot. Its log and the address to tell after a reboot are kept
    /// in files beside the executable.
    /// </summary>
    public static class CommandExecutor
    {
        private const string ProjectKey = @"SOFTWARE\Beijers\Project";
        private const string CommunicationServerProcess = "CommunicationServer";
        private static readonly string s_Folder = Path.GetDirectoryName(typeof(CommandExecutor).Assembly.Location);
        private static readonly string s_LogFile = Path.Combine(s_Folder, "TargetControlService.log");
        private static readonly string s_SendRebootedToFile = Path.Combine(s_Folder, "SendRebootedTo.txt");
        private static readonly object s_Lock = new object();
        private static Process s_Project;

        public static void VerboseLog(string text)
        {
            lock (s_Lock)
            {
                File.AppendAllText(s_LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }

        /// <summary>
        /// The downloaded project, as the registry's ActiveProject value names it.
        /// </summary>
        private static string ActiveProject
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProjectKey))
                {
                    return key == null ? string.Empty : key.GetValue("ActiveProject", string.Empty).ToString();
                }
            }
        }

        public static bool ShouldStartProject
        {
            get { return File.Exists(ActiveProject); }
        }

        /// <summary>
        /// Starts the project at path, or the active project when path is empty.
        /// </summary>
        public static void StartProject(string path)
        {
            string project = string.IsNullOrEmpty(path) ? ActiveProject : path;
            VerboseLog("StartProject " + project);
            Process process = Process.Start(project);
            lock (s_Lock)
            {
                s_Project = process;
            }
        }

        public static void CloseProject()
        {
            Process project;
            lock (s_Lock)
            {
                project = s_Project;
                s_Project = null;
            }
            if (project != null)
            {
                Kill(project);
            }
        }

        public static void CloseCommunicationServer()
        {
            foreach (Process process in Process.GetProcessesByName(CommunicationServerProcess))
            {
                Kill(process);
            }
        }

        /// <summary>
        /// The address to tell, once the service starts again, that the terminal has rebooted.
        /// It is kept in a file so that it outlives the restart; empty when there is none.
        /// </summary>
        public static string SendRebootedTo
        {
            get
            {
                return File.Exists(s_SendRebootedToFile) ? File.ReadAllText(s_SendRebootedToFile).Trim() : string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    File.Delete(s_SendRebootedToFile);
                }
                else
                {
                    File.WriteAllText(s_SendRebootedToFile, value);
                }
            }
        }

        /// <summary>
        /// Runs appSettings RebootCommand with RebootArguments (shutdown /r /t 0 unless set).
        /// </summary>
        public static void Reboot()
        {
            string command = ConfigurationManager.AppSettings["RebootCommand"] ?? "shutdown";
            string arguments = ConfigurationManager.AppSettings["RebootArguments"] ?? "/r /t 0";
            VerboseLog(string.Format("Reboot: {0} {1}", command, arguments));
            using (Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
            }
        }

        private static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // It has exited meanwhile.
            }
            process.Dispose();
        }
    }
}
