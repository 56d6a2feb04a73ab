/*
 * Reads Environment.OSVersion on each call and is true only for the Win32NT platform with a major
 * version of 6 or higher.
 */
using System;

namespace Weldera.EPC.Utilities.OS
{
    public static class OSVersion
    {
        /// <summary>
        /// Windows NT 6 (Vista) or later.
        /// </summary>
        public static bool IsVistaOrLater
        {
            get
            {
                OperatingSystem system = Environment.OSVersion;
                return system.Platform == PlatformID.Win32NT && system.Version.Major >= 6;
            }
        }
    }
}
