/*
 * Wraps a native module on Windows CE through coredll.dll imports. The constructor loads the file
 * and keeps its handle in m_ModuleHandle, MethodExists looks up an export by name, and Close frees
 * the module. Close zeroes the handle, so later calls to it, including the one from the finalizer,
 * do nothing. A load that fails leaves the handle zero, so MethodExists returns false.
 */
using System;
using System.Runtime.InteropServices;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
    public class COMHelper : COMHelperBase
    {
        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, LoadLibraryFlags flags);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("coredll.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String procName);

        public COMHelper(string filePath, bool isDelete = false) : base(filePath)
        {
            // With isDelete the module is mapped without resolving its imports, which does not run
            // its entry point or load its dependencies, so a file about to be deleted can still be
            // checked for exports.
            m_ModuleHandle = isDelete
                ? LoadLibraryExW(filePath, IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES)
                : LoadLibraryW(filePath);
        }

        ~COMHelper()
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
            m_ModuleHandle = IntPtr.Zero;
        }

        protected override bool MethodExists(String methodName)
        {
            if (m_ModuleHandle == IntPtr.Zero)
            {
                return false;
            }

            return (GetProcAddress(m_ModuleHandle, methodName) != IntPtr.Zero);
        }
    }
}
