using System;
using System.Diagnostics;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// A module loaded to find out whether it registers itself as a COM server, so that it can be
    /// unregistered before it is deleted.
    /// </summary>
    public abstract class COMHelperBase : ICOMHelper
    {
        protected IntPtr m_ModuleHandle;
        private readonly string m_FilePath;

        protected COMHelperBase(string filePath)
        {
            m_FilePath = filePath;
        }

        protected abstract void Close();

        protected abstract bool MethodExists(string methodName);

        public bool ShouldSelfRegister()
        {
            return MethodExists("DllUnregisterServer");
        }

        public void SelfUnregister()
        {
            string tool = Environment.OSVersion.Platform == PlatformID.WinCE ? "regsvrce" : "regsvr32";
            using (Process process = Process.Start(tool, string.Format("/u /s \"{0}\"", m_FilePath)))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
