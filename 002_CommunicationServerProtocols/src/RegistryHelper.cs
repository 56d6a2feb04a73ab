/*
 * Thin wrappers over Microsoft.Win32 registry keys. Reads return a default instead of failing when
 * a key or value is missing, and writes create keys as needed. Each cabinet's values live under
 * its own key below Software\Apps. Every opened key is disposed right after use.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// Reads and writes the registry values of the terminal: installed cabinets, font links and the
    /// keyboard layouts.
    /// </summary>
    internal static class RegistryHelper
    {
        private const string AppsKey = @"Software\Apps";
        private const string CabType = "Weldera Electronics AB";
        private const string FontLinkKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\FontLink\SystemLink";
        private const string PreloadKey = @"keyboard layout\Preload\1";
        private const string DefaultKeyboardLayout = "00000409";

        public static string GetRegistryKeyValue(RegistryKey root, string subKey, string name)
        {
            // A missing key or value reads as an empty string.
            return GetRegistryKeyValuePC(root, subKey, name, string.Empty);
        }

        public static string GetRegistryKeyValuePC(RegistryKey root, string subKey, string name, string defaultValue)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                if (key == null)
                {
                    return defaultValue;
                }
                object value = key.GetValue(name);
                // Any value kind becomes text, so a DWORD Instl of 1 reads as "1", which is what
                // GetInstalledCabs compares.
                return value == null ? defaultValue : value.ToString();
            }
        }

        public static void SetRegistryKeyValue(RegistryKey root, string subKey, string name, string value)
        {
            // CreateSubKey opens the key or creates it with any missing parents, so writes do not
            // depend on the key existing.
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(name, value);
            }
        }

        public static void FlushRegistry()
        {
            // Flush writes the pending changes of both hives to storage.
            Registry.LocalMachine.Flush();
            Registry.CurrentUser.Flush();
        }

        /// <summary>
        /// The names of this company's cabinets that are installed (Instl is 1). Key names are
        /// compared as the registry does, ignoring case.
        /// </summary>
        public static IList<string> GetInstalledCabs()
        {
            List<string> cabs = new List<string>();
            using (RegistryKey apps = Registry.LocalMachine.OpenSubKey(AppsKey))
            {
                if (apps == null)
                {
                    return cabs;
                }
                foreach (string keyName in apps.GetSubKeyNames())
                {
                    // The key must start with CabType and a space, and the rest of the name is
                    // what gets listed. CabKey later turns that same name back into the key path.
                    if (keyName.StartsWith(CabType + " ", StringComparison.OrdinalIgnoreCase) &&
                        GetRegistryKeyValue(apps, keyName, "Instl") == "1")
                    {
                        cabs.Add(keyName.Substring(CabType.Length + 1));
                    }
                }
            }
            return cabs;
        }

        public static string GetUnloadFilePath(string cabName)
        {
            return GetRegistryKeyValue(Registry.LocalMachine, CabKey(cabName), "UnloadFile");
        }

        public static string GetCabMarkedForDeleteValue(string cabName)
        {
            return GetRegistryKeyValue(Registry.LocalMachine, CabKey(cabName), "MarkedForDelete");
        }

        public static void MarkKeyboardForDelete(string cabName)
        {
            SetRegistryKeyValue(Registry.LocalMachine, CabKey(cabName), "MarkedForDelete", "1");
        }

        public static void DeleteAllFontLinkRegistryValues()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FontLinkKey))
            {
                // GetValueNames returns an array first, so values can be deleted while looping
                // over it.
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
            }
        }

        public static void WriteFontLinkRegistryValues(string font, string data)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FontLinkKey))
            {
                // A semicolon list becomes a multi-string value with one entry per part. "a;b"
                // gives two entries, and an empty data string gives one empty entry.
                key.SetValue(font, data.Split(';'), RegistryValueKind.MultiString);
            }
        }

        /// <summary>
        /// Makes sure that a keyboard layout is preloaded.
        /// </summary>
        public static void SetPreloadRegistryKeys()
        {
            // An existing Default layout is kept and only an empty or missing one is set; both
            // hives are flushed either way.
            if (string.IsNullOrEmpty(GetRegistryKeyValue(Registry.CurrentUser, PreloadKey, "Default")))
            {
                SetRegistryKeyValue(Registry.CurrentUser, PreloadKey, "Default", DefaultKeyboardLayout);
            }
            FlushRegistry();
        }

        private static string CabKey(string cabName)
        {
            // Builds the key name that GetInstalledCabs strips: AppsKey, a backslash, CabType, a
            // space and the cabinet name.
            return string.Format(@"{0}\{1} {2}", AppsKey, CabType, cabName);
        }
    }
}
