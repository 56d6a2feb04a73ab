/*
 * Installs and uninstalls CAB packages on Windows CE by running the device tools wceload and
 * unload as child processes. Each method waits for its process to exit and then flushes the
 * registry so the changes persist. On any other platform, or when the given file is absent, both
 * methods return without doing anything.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CommunicationServer.Protocols
{
    internal class CabHelper
    {
        public static void Uninstall(string path, string cabName)
        {
            const string cabType = "Weldera Electronics AB";

            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            string newPath = string.Format(@"\Windows\{0}", Path.GetFileName(path));
            string arg = string.Format("{0} {1}", cabType, cabName);

            // The unload file is moved into \Windows under its own name before unload runs;
            // File.Move throws if a file of that name is already there.
            File.Move(path, newPath);

            using (Process process = Process.Start("unload", arg))
            {
                process.WaitForExit();
            }
            RegistryHelper.FlushRegistry();
        }

        public static void Install(string filePath)
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            filePath = filePath.Replace("\\", "/");
            if (!File.Exists(filePath))
            {
                return;
            }

            string arg = string.Format("{0} \"{1}\"", "/noaskdest /noui /delete 1", filePath);

            using (Process process = Process.Start("wceload", arg))
            {
                process.WaitForExit();
            }
            RegistryHelper.FlushRegistry();
        }
    }
}
