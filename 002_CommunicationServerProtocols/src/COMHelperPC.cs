/*
 * Implements the module check of COMHelperBase with kernel32: the constructor loads the file and
 * keeps its handle, MethodExists looks an export up in that handle, and Close frees it, from
 * Dispose or from the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace CommunicationServer.Protocols
{
    public class COMHelperPC : COMHelperBase
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, LoadLibraryFlags flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        public COMHelperPC(string filePath, bool isDelete = false) : base(filePath)
        {
            try
            {
                // With isDelete the module is mapped without resolving its imports or running its
                // entry point, which is enough for GetProcAddress to find exports. A failed load
                // leaves the handle zero, and every later call then treats the file as having no
                // exports.
                m_ModuleHandle = isDelete
                    ? LoadLibraryExW(filePath, IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES)
                    : LoadLibraryW(filePath);
            }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException)
            {
                // No kernel32 (Mono on Linux): the file is treated as one that is no module.
            }
        }

        ~COMHelperPC()
        {
            Close();
        }

        protected override void Close()
        {
            if (m_ModuleHandle == IntPtr.Zero)
            {
                return;
            }

            FreeLibrary(m_ModuleHandle);
            // Zeroing the handle after freeing makes a second Close return early instead of
            // freeing the module twice.
            m_ModuleHandle = IntPtr.Zero;
        }

        protected override bool MethodExists(string methodName)
        {
            if (m_ModuleHandle == IntPtr.Zero)
            {
                return false;
            }

            return GetProcAddress(m_ModuleHandle, methodName) != IntPtr.Zero;
        }
    }
}
