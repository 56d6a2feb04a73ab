/*
 * Builds up a terminal-information XML document in place. The constructor first checks that the
 * root node is a TerminalInfo command. It then fills in each piece of terminal data the document
 * lacks, from the hardware API, native calls, the registry and the file system, and leaves values
 * already present untouched. Scalar values are stored as attributes on the TerminalData and
 * TerminalSettings nodes through the inherited GetNodeAttribute and SetNodeAttribute, while system
 * information, installed cabs and directory listings become child elements. The Has... properties
 * read the document to decide which pieces are missing, and the public getters read the same
 * document back, so the object keeps little state beyond two cached collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BeHwApiProvider;
using Weldera.EPC.Utilities.Validation;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// Class that represents terminal information.
    /// </summary>
    public class TerminalInfo : NodeHelper
    {
        #region ********************** Construction **********************
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="xmlDocument">XmlDocument that hold the terminal info xml.</param>
        /// <param name="hwApi">IBeHwApi</param>
        public TerminalInfo(ref XmlDocument xmlDocument, IBeHwApi hwApi)
            : base(ref xmlDocument)
        {

            // The RootNode might have been removed by the parent in the constructor.
            if (RootNode == null)
            {
                // A null root leaves the object without a hardware API reference and with nothing
                // filled in, since every later step works on RootNode.
                return;
            }

            // The hardware API is required only once a root node exists; it supplies the brand
            // name, brand ID and hardware type below.
            Assert.IsNotNull(hwApi);
            m_BeHwApi = hwApi;

            // We have to check the RootNode attribute "Type", that the type is CommandTypes.TerminalInfo before 
            // doing anything.
            string nodeType = RootNode.GetAttribute("Type");

            // Without a Type attribute the document is left exactly as it came.
            if (string.IsNullOrEmpty(nodeType))
            {
                return;
            }

            // Enum.Parse is case-sensitive here and throws ArgumentException for a Type that names
            // no CommandTypes member, so an unknown type escapes the constructor instead of
            // returning quietly.
            CommandTypes commandType = (CommandTypes)Enum.Parse(typeof(CommandTypes), nodeType, false);
            if (commandType != CommandTypes.TerminalInfo)
            {
                return;
            }

            // Brand name is ok, put it in node.
            if (string.IsNullOrEmpty(TerminalBrandName))
            {
                // IsWindowsCE is written only in this branch, so a document that already carries a
                // brand name keeps whatever IsWindowsCE value it had, or none, which the getter
                // then reports as false.
                IsWindowsCE = IsWinCEPlatform;
                TerminalBrandName = m_BeHwApi.BrandTypeName;
            }

            if (string.IsNullOrEmpty(TerminalBrandID))
            {
                // Brand ID and hardware type are stored as the ToString text of the API values.
                TerminalBrandID = m_BeHwApi.BrandId.ToString();
            }

            if (string.IsNullOrEmpty(TerminalHwID))
            {
                TerminalHwID = m_BeHwApi.HwType.ToString();
            }

            if (string.IsNullOrEmpty(ImageVersion))
            {
                // On a PC GetImageVersion returns an empty string, so this attribute stays empty
                // and is queried again each time a TerminalInfo is built over the same document.
                ImageVersion = GetImageVersion();
            }

            if (string.IsNullOrEmpty(ActiveIME))
            {
                // GetActiveIME also returns empty on a PC; on Windows CE it always yields a
                // non-empty value, so there the lookup happens once per document.
                ActiveIME = GetActiveIME();
            }

            // HasSystemInformation is always true on Windows CE, so this block runs only on a PC
            // and only while the document has no SystemInformation entries.
            if (!HasSystemInformation)
            {
                // IsPC must be written before the file-info step below, which branches on it; when
                // this block is skipped IsPC comes from the document, and a missing or unparsable
                // value reads as false, which selects the Windows CE file walk.
                IsPC = !IsWinCEPlatform;
                // The container element carries the part name both as its name and as its Name
                // attribute, which is what GetSystemInformationInfo looks up later; each reading
                // becomes a child element named by its key with the value in a Value attribute.
                XmlElement systemInformationElement = AddNode(RootNode, TerminalInfoPart.SystemInformation.ToString(),
                                            "Name", TerminalInfoPart.SystemInformation.ToString(), true);
                foreach (KeyValuePair<string, string> keyValue in GetSystemInformation())
                {
                    AddNode(systemInformationElement, keyValue.Key, "Value", keyValue.Value, true);
                }
            }

            // If we don't have the file information, get it.
            if (!HasFileInfo)
            {
                // The DirectoryInfo element is found through the base class's TypeXPath rather
                // than by its Name attribute, and this class never creates it, so file information
                // is gathered only for folders the incoming document already lists.
                XmlElement directoryInfoElement = RootNode.SelectSingleNode(
                                                    string.Format(TypeXPath, CommandEnum.DirectoryInfo.ToString()))
                                                        as XmlElement;
                // HasFileInfo is false both when the element is absent and when its folders hold
                // no files yet; only the second case does any work here.
                if (directoryInfoElement != null)
                {
                    // On a PC only the folder named activeproject is filled, from the active
                    // project's directory; otherwise every listed folder's Name is scanned as a
                    // path.
                    if (IsPC)
                    {
                        // An empty string is stored when the registry value is missing.
                        DefaultProjectPath =
                                RegistryHelper.GetRegistryKeyValuePC(Registry.LocalMachine, @"SOFTWARE\Beijers\Project",
                                                                     "DefaultProjectPath", string.Empty);
                        GetPCFileInfo(directoryInfoElement);
                    }
                    else
                    {
                        GetCEFileInfo(directoryInfoElement);
                    }
                }
            }

            // Get cab file info.
            if (!HasCabInfo)
            {
                // Reading HasCabInfo has just cleared InstalledCabs and, finding no Cab children,
                // left it empty; this step writes the registry list to the document only, so
                // InstalledCabs stays empty until HasCabInfo is read again.
                XmlElement installedCabsElement = AddNode(RootNode, TerminalInfoPart.InstalledCabs.ToString(),
                                            "Name", TerminalInfoPart.InstalledCabs.ToString(), true);
                foreach (string installedCab in RegistryHelper.GetInstalledCabs())
                {
                    // Each installed cab becomes a Cab child whose Name attribute is the text the
                    // registry helper returned.
                    AddNode(installedCabsElement, "Cab", "Name", installedCab, true);
                }
            }

            // Each project GUID comes from a Project.xml at a fixed location; an empty result
            // leaves the attribute untouched instead of writing an empty string.
            if (string.IsNullOrEmpty(FlashDriveProjectGuid))
            {
                string flashDriveProjectGuid = GetFlashDriveProjectGuid();
                if (!string.IsNullOrEmpty(flashDriveProjectGuid))
                {
                    FlashDriveProjectGuid = flashDriveProjectGuid;
                }
            }

            if (string.IsNullOrEmpty(StorageCardProjectGuid))
            {
                string storageCardProjectGuid = GetStorageCardProjectGuid();
                if (!string.IsNullOrEmpty(storageCardProjectGuid))
                {
                    StorageCardProjectGuid = storageCardProjectGuid;
                }
            }

            // The active project's Project.xml is located through the same ActiveProject registry
            // value GetPCFileInfo uses, so without that value this GUID stays empty.
            if (string.IsNullOrEmpty(ActiveProjectProjectGuid))
            {
                string activeProjectProjectGuid = GetActiveProjectProjectGuid();
                if (!string.IsNullOrEmpty(activeProjectProjectGuid))
                {
                    ActiveProjectProjectGuid = activeProjectProjectGuid;
                }
            }

        }

        // This property is better than "EnviromentVariables.Platform" because that property is only available in 
        // .net compact framework 3.9.
        private static bool IsWinCEPlatform
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.WinCE;
            }
        }
        #endregion


        #region ********************** Get image version **********************

        /// <summary>
        /// Returns the image version on Windows CE only: first as the string the newer native entry
        /// point writes, then as major.minor.build from the older one, and empty when neither entry
        /// point can be bound or the platform is not Windows CE.
        /// </summary>
        private string GetImageVersion()
        {
            if (IsWinCEPlatform)
            {
                // Use the API first since this is the prefered way of retrieving the information.
                try
                {
                    // The buffer length is passed as nBufferSize in UTF-16 units; characters are
                    // copied up to the first zero, which terminates the string.
                    ushort[] versionChars = new ushort[MaxImageVersionStringLength];
                    // A false return falls through to the older API instead of returning empty.
                    if (BeHWAPI_GetImageVersionString(versionChars, MaxImageVersionStringLength))
                    {
                        StringBuilder sb = new StringBuilder();
                        // Each ushort is one UTF-16 code unit, so a direct char cast rebuilds the
                        // string.
                        for (int i = 0; versionChars[i] != 0; ++i)
                        {
                            sb.Append((char)versionChars[i]);
                        }
                        return sb.ToString();
                    }
                }
                catch (DllNotFoundException)
                {
                }
                catch (MissingMethodException)
                {
                }
                // Call the old version of the API.
                try
                {
                    // The counters start at zero and the older call's return code is not checked,
                    // so whatever they hold afterwards is formatted; for example 5, 2 and 110 give
                    // 5.2.110.
                    int majorVersion = 0;
                    int minorVersion = 0;
                    int buildVersion = 0;
                    BeHWAPI_GetImageVersion(ref majorVersion, ref minorVersion, ref buildVersion);
                    return string.Format("{0}.{1}.{2}", majorVersion, minorVersion, buildVersion);
                }
                catch (DllNotFoundException)
                {
                }
                catch (MissingMethodException)
                {
                }
            }

            // If either the API fails, or it's not found or we are not on a CE platform, return empty string.
            return string.Empty;
        }

    
        #region Dll import

        /// <summary>
        /// Size of the image-version buffer in ushort elements, passed both as the array length and
        /// as nBufferSize.
        /// </summary>
        private const int MaxImageVersionStringLength = 100;
        /// <summary>
        /// Set only when the document has a root node and read only in the constructor.
        /// </summary>
        private readonly IBeHwApi m_BeHwApi;

        /// <summary>
        /// Binding failures of this entry point surface as DllNotFoundException or
        /// MissingMethodException, both caught in GetImageVersion.
        /// </summary>
        [DllImport("BeHwApi", EntryPoint = "GetImageVersionString")]
        private static extern bool BeHWAPI_GetImageVersionString(ushort[] lpsz, int nBufferSize);

        /// <summary>
        /// Older entry point returning the version as three integers; its int result is not read.
        /// </summary>
        [DllImport("BeHwApi", EntryPoint = "GetImageVersion")]
        private static extern int BeHWAPI_GetImageVersion(ref int versionMajor, ref int versionMinor,
                                                          ref int versionBuild);

        #endregion

        #endregion


        #region ********************** Properties **********************
        /// <summary>
        /// Get/set method for IsWindowsCE
        /// </summary>
        public bool IsWindowsCE
        {
            get
            {
                // A null attribute (ArgumentNullException from bool.Parse) and text other than
                // True or False (FormatException) both read as false.
                bool returnValue = false;
                try
                {
                    returnValue = bool.Parse(GetNodeAttribute(TerminalDataNodeType,
                                                          TerminalInfoPart.IsWindowsCE.ToString()));
                }
                catch (ArgumentNullException)
                {
                    returnValue = false;
                }
                catch (FormatException)
                {
                    returnValue = false;
                }

                return returnValue;
            }

            set
            {
                // bool.ToString writes True or False, which bool.Parse in the getter reads back.
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.IsWindowsCE.ToString(), value.ToString());
            }
        }

        /// <summary>
        /// Get/set method for IsPC
        /// </summary>
        public bool IsPC
        {
            get
            {
                // Same parsing rules as IsWindowsCE: absent or unparsable reads as false.
                bool returnValue = false;
                try
                {
                    returnValue = bool.Parse(GetNodeAttribute(TerminalDataNodeType,
                                                              TerminalInfoPart.IsPC.ToString()));
                }
                catch (ArgumentNullException)
                {
                    returnValue = false;
                }
                catch (FormatException)
                {
                    returnValue = false;
                }

                return returnValue;
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.IsPC.ToString(), value.ToString());
            }
        }

        /// <summary>
        /// Get/set method for TerminalBrandName
        /// </summary>
        public string TerminalBrandName
        {
            get
            {
                // Stored on the TerminalData node; the constructor treats null or empty as not yet
                // gathered and fills it then.
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandName.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandName.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for TerminalBrandID
        /// </summary>
        public string TerminalBrandID
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandID.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandID.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for TerminalHwId
        /// </summary>
        public string TerminalHwID
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalHwID.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalHwID.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for ImageVersion
        /// </summary>
        public string ImageVersion
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ImageVersion.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ImageVersion.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for FlashDriveProjectGuid
        /// </summary>
        public string FlashDriveProjectGuid
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.FlashDriveProjectGuid.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.FlashDriveProjectGuid.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for StorageCardProjectGuid
        /// </summary>
        public string StorageCardProjectGuid
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.StorageCardProjectGuid.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.StorageCardProjectGuid.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for ActiveProjectProjectGuid
        /// </summary>
        public string ActiveProjectProjectGuid
        {
            get
            {
                return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ActiveProjectProjectGuid.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ActiveProjectProjectGuid.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for ActiveIME
        /// </summary>
        public string ActiveIME
        {
            get
            {
                // Unlike the terminal data values, this and DefaultProjectPath live on the
                // TerminalSettings node.
                return GetNodeAttribute(TerminalSettings, TerminalInfoPart.ActiveIME.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalSettings, TerminalInfoPart.ActiveIME.ToString(), value);
            }
        }

        /// <summary>
        /// Get/set method for DefaultProjectPath
        /// </summary>
        public string DefaultProjectPath
        {
            get
            {
                return GetNodeAttribute(TerminalSettings, TerminalInfoPart.DefaultProjectPath.ToString());
            }

            set
            {
                SetNodeAttribute(TerminalSettings, TerminalInfoPart.DefaultProjectPath.ToString(), value);
            }
        }

        /// <summary>
        /// Check if the the system information is there.
        /// </summary>
        public bool HasSystemInformation
        {
            get
            {
                // No system information is gathered on Windows CE, and reporting true keeps the
                // constructor from trying.
                if (IsWinCEPlatform)
                {
                    return true;
                }

                return SystemInformation.Count > 0;
            }
        }

        /// <summary>
        /// Get the system information.
        /// </summary>
        public Dictionary<string, string> SystemInformation
        {
            get
            {
                if (m_SystemInformation == null)
                {
                    m_SystemInformation = new Dictionary<string, string>();
                }

                // The dictionary is loaded from the document only while it is empty, so once
                // filled it is not refreshed by later document changes, while an empty result is
                // retried on the next read.
                if (m_SystemInformation.Count == 0)
                {
                    XmlElement systemInformationElement = GetSystemInformationInfo();

                    if (systemInformationElement == null)
                    {
                        // No SystemInformation element yet: the empty dictionary is returned and
                        // the next read tries again.
                        return m_SystemInformation;
                    }

                    // Load system information from xml node into dictionary.
                    foreach (XmlElement xmlnode in systemInformationElement.ChildNodes)
                    {
                        // Each child's element name becomes the key and its Value attribute the
                        // value; a repeated element name makes Dictionary.Add throw
                        // ArgumentException.
                        m_SystemInformation.Add(xmlnode.Name, xmlnode.Attributes.GetNamedItem("Value").Value);
                    }
                }

                return m_SystemInformation;
            }
        }

        /// <summary>
        /// Gets the installed cabs
        /// </summary>
        public List<string> InstalledCabs
        {
            get
            {
                // Created lazily; it stays empty until HasCabInfo is read, which replaces its
                // contents from the document.
                if (m_InstalledCabs == null)
                {
                    m_InstalledCabs = new List<string>();
                }
                return m_InstalledCabs;
            }
        }

        /// <summary>
        /// Check if the the file information is there.
        /// </summary>
        public bool HasFileInfo
        {
            get
            {
                // Only File elements directly under a first-level Folder count; files in deeper
                // nested folders don't mark file information as present.
                XmlElement directoryInfoElement = GetDirectoryInfo();
                if (directoryInfoElement == null)
                {
                    return false;
                }

                // If the directory info has any files in its folders, it means that
                // we've retrieved file information.
                return (directoryInfoElement.SelectNodes("Folder/File").Count > 0);
            }
        }

        /// <summary>
        /// Check if the cab file information is there.
        /// </summary>
        public bool HasCabInfo
        {
            get
            {
                // Reading this property rebuilds InstalledCabs from the document as a side effect;
                // clearing first prevents duplicates across repeated reads.
                InstalledCabs.Clear();
                XmlElement installedCabInfoElement = GetInstalledCabsInfo();
                if (installedCabInfoElement == null)
                {
                    return false;
                }
                XmlNodeList cabs = installedCabInfoElement.SelectNodes("Cab");

                foreach (XmlNode cab in cabs)
                {
                    // Each Cab element's Name attribute is taken as the cab name.
                    InstalledCabs.Add(cab.Attributes.GetNamedItem("Name").Value);
                }

                return (cabs.Count > 0);
            }
        }

        private List<string> m_InstalledCabs;
        private Dictionary<string, string> m_SystemInformation;
        #endregion

        #region ********************** Methods **********************
        /// <summary>
        /// Gets the database information.
        /// </summary>
        /// <param name="databaseFilePath">File path to the database.</param>
        /// <returns></returns>
        public DatabaseInfo GetDatabaseInfo(string databaseFilePath)
        {
            // Null is returned when the file has no element in the directory listing.
            XmlElement databaseElement = GetFileFromXml(databaseFilePath);

            if (databaseElement != null)
            {
                return new DatabaseInfo(databaseElement);
            }

            return null;
        }

        /// <summary>
        /// Gets the specified file as Xml element
        /// </summary>
        /// <param name="filePath">File path to get as xml.</param>
        /// <returns></returns>
        public XmlElement GetFileFromXml(string filePath)
        {
            // The directory part is given a trailing separator so it matches a Folder whose Name
            // was written in that form.
            string directory = Path.GetDirectoryName(filePath);

            if (!(directory.EndsWith(Path.DirectorySeparatorChar.ToString())))
            {
                directory = directory + Path.DirectorySeparatorChar;
            }

            string fileName = Path.GetFileName(filePath);

            if (IsPC)
            {
                // On a PC the directory is ignored and the file is looked up in the folder named
                // activeproject, the one GetPCFileInfo fills.
                directory = "activeproject";
            }

            // The folder is found by its Name attribute anywhere under the root, and the file by
            // its Name inside that folder.
            XmlElement directoryInfoElement = GetNode("Folder", "Name", directory, false);

            return GetNode(directoryInfoElement, "File", "Name", fileName, false);
        }
        #endregion

        #region ********************** SystemInformation **********************
        private string GetActiveIME()
        {
            // IME information is gathered only on Windows CE; elsewhere the empty string is
            // returned.
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return string.Empty;
            }

            string activeIME = RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser, "keyboard layout\\Preload\\2", "Default");
            // A missing or empty registry value is reported as NoPreloadedIME, so on Windows CE
            // the stored attribute is never empty.
            if(string.IsNullOrEmpty(activeIME))
            {
                return NoPreloadedIME;
            }
            return activeIME;
        }

        /// <summary>
        /// Collects five readings keyed by SystemInformationEnum names; every key is distinct, so
        /// Add cannot collide.
        /// </summary>
        private Dictionary<string, string> GetSystemInformation()
        {
            Dictionary<string, string> systemInformation = new Dictionary<string, string>();
            systemInformation.Add(SystemInformationEnum.SystemEnvironmentVersion.ToString(), Environment.Version.ToString());
            systemInformation.Add(SystemInformationEnum.SystemEnvironmentOSVersionPlatform.ToString(), Environment.OSVersion.Platform.ToString());
            // All four version parts are written; for example major 6, minor 1, build 7601 and
            // revision 0 give 6.1.7601.0.
            systemInformation.Add(SystemInformationEnum.SystemEnvironmentOSVersionVersion.ToString(), 
                                  string.Format("{0}.{1}.{2}.{3}",
                                                Environment.OSVersion.Version.Major,
                                                Environment.OSVersion.Version.Minor,
                                                Environment.OSVersion.Version.Build,
                                                Environment.OSVersion.Version.Revision));
            // Primary screen size as width x height, such as 800x480.
            systemInformation.Add(SystemInformationEnum.ScreenPrimaryScreenBounds.ToString(), 
                                  string.Format("{0}x{1}", 
                                                        Screen.PrimaryScreen.Bounds.Width, 
                                                        Screen.PrimaryScreen.Bounds.Height));
            systemInformation.Add(SystemInformationEnum.LogicalDrivesAndFreeSpace.ToString(),
                                  GetLogicalDrivesAndFreeSpaceAsString());
            return systemInformation;
        }

        private string GetLogicalDrivesAndFreeSpaceAsString()
        {
            List<string> drives = GetLogicalDrives();
            if (drives.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder drivesWithSpace = new StringBuilder();
            foreach (string drive in drives)
            {
                // A separator goes before every entry except the first, so the text has no
                // trailing semicolon.
                if (drivesWithSpace.Length > 0)
                {
                    drivesWithSpace.Append(";");
                }
                drivesWithSpace.Append(string.Format("{0}@{1}", drive, GetSizeOfLogicalDrive(drive)));
            }
            return drivesWithSpace.ToString();
        }

        /// <summary>
        /// Returns the root strings of the logical drives; any exception, including one from
        /// binding the native function, returns the list collected so far, usually empty.
        /// </summary>
        private List<string> GetLogicalDrives()
        {
            List<string> myDrives = new List<string>();
            try
            {
                char[] driveBuffer = new char[MaxDrivesBufferLength];
                // The buffer receives zero-terminated names back to back, and the returned length
                // counts the characters before the final extra zero; 0 means the call failed.
                uint length = GetLogicalDriveStrings(MaxDrivesBufferLength, driveBuffer);
                if (length == 0)
                {
                    return myDrives; 
                }
                
                int start = 0;
                // Each zero ends one name. Example: C:\ 0 D:\ 0 with length 8 yields C:\ from
                // indices 0 to 2 and D:\ from 4 to 6.
                for (int i = 0; i < length; i++)
                {
                    if (driveBuffer[i] == 0) 
                    {
                        string drive = new string(driveBuffer, start, i - start);
                        myDrives.Add(drive);
                        start = i + 1;
                    }
                } 
            }
            catch (Exception)
            {
            }

            return myDrives;
        }

        /// <summary>
        /// Returns free space in gigabytes as text, or the fallback message when the native call
        /// returns false or throws.
        /// </summary>
        private string GetSizeOfLogicalDrive(string drive)
        {
            uint sectorsPerCluster, bytesPerSector, numberOfFreeClusters, totalNumberOfClusters;
            string freeSpace = "Could not retrieve free space";
            try
            {
                if (!GetDiskFreeSpace(drive, out sectorsPerCluster, 
                                        out bytesPerSector, 
                                        out numberOfFreeClusters, 
                                        out totalNumberOfClusters))
                {
                    return freeSpace;
                }
                // Widening to long before multiplying keeps the byte count from overflowing uint,
                // and decimal division keeps the fraction. Example: 2,000,000 free clusters of 8
                // sectors of 512 bytes is 8,192,000,000 bytes, giving 7.62939453125 GB.
                decimal freeSpaceInGigabytes = (decimal)((long)numberOfFreeClusters * sectorsPerCluster * bytesPerSector) / 1024 / 1024 / 1024;
                freeSpace = string.Format("{0} GB", freeSpaceInGigabytes);
            }
            catch (Exception)
            {
            }

            return freeSpace;
        }

        /// <summary>
        /// Gets the system information xml element.
        /// </summary>
        /// <returns></returns>
        private XmlElement GetSystemInformationInfo()
        {
            // Looks the element up by the same name and Name attribute the constructor gives it
            // when adding system information.
            return GetNode(TerminalInfoPart.SystemInformation.ToString(), "Name",
                           TerminalInfoPart.SystemInformation.ToString(), true);
        }

        #region Dll import

        /// <summary>
        /// Capacity of the drive-name buffer in chars.
        /// </summary>
        private const int MaxDrivesBufferLength = 512;

        /// <summary>
        /// Reports cluster geometry for a root path such as C:\; GetSizeOfLogicalDrive derives the
        /// free byte count from it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetDiskFreeSpace(
              string lpRootPathName,
         out uint lpSectorsPerCluster,
         out uint lpBytesPerSector,
         out uint lpNumberOfFreeClusters,
         out uint lpTotalNumberOfClusters
        );

        /// <summary>
        /// Fills lpBuffer with zero-separated drive roots; called only from GetLogicalDrives.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetLogicalDriveStrings(
            uint nBufferLength,
            [Out] char[] lpBuffer);

        #endregion
        #endregion

        #region ********************** DirectoryInfo **********************
        /// <summary>
        /// Gets file information from pc.
        /// </summary>
        /// <param name="xmlElement"></param>
        private void GetPCFileInfo(XmlElement xmlElement)
        {
            // Go through directorylist
            foreach (XmlNode node in xmlElement.ChildNodes)
            {
                XmlElement directoryElement = node as XmlElement;
                // Only the folder element named activeproject is filled; other listed folders are
                // left without files.
                if (directoryElement != null && directoryElement.GetAttribute("Name") == "activeproject")
                {
                    // ActiveProject holds a file path, and its directory is the one scanned below.
                    string activeProject =
                            RegistryHelper.GetRegistryKeyValuePC(Registry.LocalMachine, @"SOFTWARE\Beijers\Project",
                                                                 "ActiveProject", string.Empty);

                    // A missing value ends the whole loop, so no folder gets files and HasFileInfo
                    // stays false.
                    if (string.IsNullOrEmpty(activeProject))
                    {
                        return;
                    }
                    // Add path attributes
                    XmlAttribute pathAttribute = directoryElement.OwnerDocument.CreateAttribute("Path");
                    // The full registry value is kept as the folder's Path attribute while its
                    // Name stays activeproject, the name GetFileFromXml looks up on a PC.
                    pathAttribute.Value = activeProject;
                    directoryElement.Attributes.Append(pathAttribute);

                    // Get files from pc
                    GetFileListFromPath(directoryElement, Path.GetDirectoryName(activeProject));
                }
            }
        }

        /// <summary>
        /// Gets file information from cold boot list.
        /// </summary>
        /// <param name="xmlElement"></param>
        private void GetCEFileInfo(XmlElement xmlElement)
        {
            // Go through directorylist
            foreach (XmlNode node in xmlElement.ChildNodes)
            {
                // Each folder's Name attribute is used directly as the path to scan, so the
                // incoming document decides which Windows CE directories are listed.
                XmlElement directoryElement = node as XmlElement;
                if (directoryElement != null)
                {
                    string path = directoryElement.GetAttribute("Name");

                    // Add file info to xml
                    GetFileListFromPath(directoryElement, path);
                }
            }
        }

        /// <summary>
        /// Gets the filelist in the supplied path and add the info to the xmlElement
        /// </summary>
        /// <param name="folderElement"></param>
        /// <param name="path"></param>
        private void GetFileListFromPath(XmlElement folderElement, string path)
        {
            // A path that doesn't exist leaves the folder element empty; otherwise the folder's
            // own files are added first, then each subfolder is filled recursively.
            if (!Directory.Exists(path))
            {
                return;
            }
            // Get files in the current directory
            GetFilesInDirectory(folderElement, path);

            // Go into directories recursively
            GetDirectoriesInDirectory(folderElement, path);
        }

        /// <summary>
        /// Gets the files of a supplied direcotry
        /// </summary>
        /// <param name="folderElement"></param>
        /// <param name="path"></param>
        private void GetFilesInDirectory(XmlElement folderElement, string path)
        {
            // Checked again because GetDirectoriesInDirectory calls this directly for every
            // subfolder.
            if (!Directory.Exists(path))
            {
                return;
            }
            // Go through files
            foreach (string currentFile in Directory.GetFiles(path))
            {
                string file = Path.GetFileName(currentFile);
                // The File element carries only the file name; its parent Folder element
                // identifies the directory.
                XmlElement addedFileElement = AddNode(folderElement, "File", "Name", file, false);
                // Date is the last write time in round-trip ISO 8601 form.
                AddNodeAttribute(addedFileElement, "Date", GetFileTimeInIsoFormat(currentFile));

                // Database files additionally get their system table information added under the
                // File element by DatabaseHelper.
                if (DatabaseHelper.IsDatabaseFile(currentFile))
                {
                    DatabaseHelper helper = new DatabaseHelper(addedFileElement.OwnerDocument, currentFile);
                    helper.AddSystemTablesInfo(addedFileElement);
                }
            }
        }

        /// <summary>
        /// PCs report the local last write time, whose o format includes the offset; Windows CE
        /// uses the UTC write time from TransferFile.
        /// </summary>
        private string GetFileTimeInIsoFormat(string file)
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return File.GetLastWriteTime(file).ToString("o");
            }
            else
            {
                return TransferFile.GetLastWriteTimeUtc(file).ToString("o");
            }
        }

        /// <summary>
        /// Gets the directories of a supplied direcotry
        /// </summary>
        /// <param name="folderElement"></param>
        /// <param name="path"></param>
        private void GetDirectoriesInDirectory(XmlElement folderElement, string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            // Go trough the directories in the current path
            foreach (string currentDirectory in Directory.GetDirectories(path))
            {
                // Directory.GetDirectories returns paths combined with path, so each subfolder's
                // Name holds the full path; Path.Combine with that rooted path returns it
                // unchanged, and because the recursion runs before the files are added, nested
                // Folder elements precede File elements.
                XmlElement addedFolderElement = AddNode(folderElement, "Folder", "Name", currentDirectory, false);


                // Get directories of sub directory
                GetDirectoriesInDirectory(addedFolderElement, Path.Combine(path, currentDirectory));

                // Get files of sub directory
                GetFilesInDirectory(addedFolderElement, currentDirectory);
            }
        }

        /// <summary>
        /// Gets the direcotry info.
        /// </summary>
        /// <returns></returns>
        private XmlElement GetDirectoryInfo()
        {
            // Finds the element whose Name attribute is DirectoryInfo; the constructor reaches the
            // same part through TypeXPath instead.
            return GetNode(TerminalInfoPart.DirectoryInfo.ToString(), "Name",
                           TerminalInfoPart.DirectoryInfo.ToString(), true);
        }
        #endregion

        #region ********************** CabInfo **********************
        /// <summary>
        /// Gets the information about installed cab files.
        /// </summary>
        /// <returns>Xml element.</returns>
        private XmlElement GetInstalledCabsInfo()
        {
            // Finds the InstalledCabs element the constructor adds, by the same name and Name
            // attribute.
            return GetNode(TerminalInfoPart.InstalledCabs.ToString(), "Name",
              TerminalInfoPart.InstalledCabs.ToString(), true);
        }
        #endregion

        #region ********************** ProjectGuid **********************
        private string GetFlashDriveProjectGuid()
        {
            return GetProjectGuid(FlashDriveProjectXmlFilePath);
        }
        /// <summary>
        /// Resolves to \FlashDrive\Project\Project.xml; Path.Combine adds no extra separator
        /// because the folder already ends in one.
        /// </summary>
        private string FlashDriveProjectXmlFilePath { get { return Path.Combine(FlashDriveProjectPath, ProjectXmlFileName); } }
        
        private string GetStorageCardProjectGuid()
        {
            return GetProjectGuid(StorageCardProjectXmlFilePath);
        }
        /// <summary>
        /// Resolves to \Storage Card\Project\Project.xml.
        /// </summary>
        private string StorageCardProjectXmlFilePath { get { return Path.Combine(StorageCardProjectPath, ProjectXmlFileName); } }
        
        private string GetActiveProjectProjectGuid()
        {
            return GetProjectGuid(ActiveProjectProjectXmlFilePath);
        }

        private string ActiveProjectProjectXmlFilePath 
        { 
            get 
            {
                // Reads the same ActiveProject registry value as GetPCFileInfo and the
                // constructor.
                string activeProject = RegistryHelper.GetRegistryKeyValuePC(
                                                                Registry.LocalMachine, 
                                                                @"SOFTWARE\Beijers\Project",
                                                                "ActiveProject", 
                                                                string.Empty);
                // An empty path makes File.Exists return false in GetProjectGuid, so the GUID
                // comes back empty.
                if (string.IsNullOrEmpty(activeProject))
                {
                    return string.Empty;
                }
                // Example: C:\Proj\Main.app gives C:\Proj\Project.xml.
                return Path.Combine(Path.GetDirectoryName(activeProject ), ProjectXmlFileName); 
            } 
        }

        /// <summary>
        /// Returns the text of the Guid element directly under the root when exactly one exists;
        /// none or several give an empty string, and a file that isn't well-formed XML makes
        /// XElement.Load throw out of the constructor.
        /// </summary>
        private string GetProjectGuid(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            XElement document = XElement.Load(path);
            IEnumerable<string> guid = from guidElement in document.Elements("Guid")
                                       select guidElement.Value;
            if (guid.Count() == 1)
            {
                return guid.First();
            }

            return string.Empty;
        }
        #endregion

        #region ********************** Other **********************

        /// <summary>
        /// TerminalInfoPart
        /// </summary>
        public enum TerminalInfoPart
        {
            /// <summary>
            /// TerminalBrandName
            /// </summary>
            TerminalBrandName,
            /// <summary>
            /// NeoProcessId
            /// </summary>
            NeoProcessId,
            /// <summary>
            /// NeoProcessName
            /// </summary>
            NeoProcessName,
            /// <summary>
            /// DirectoryInfo
            /// </summary>
            DirectoryInfo,
            /// <summary>
            /// FlashDriveProjectGuid
            /// </summary>
            FlashDriveProjectGuid,
            /// <summary>
            /// StorageCardProjectGuid
            /// </summary>
            StorageCardProjectGuid,
            /// <summary>
            /// TerminalBrandID
            /// </summary>
            TerminalBrandID,
            /// <summary>
            /// TerminalHwID
            /// </summary>
            TerminalHwID,
            /// <summary>
            /// Image version
            /// </summary>
            ImageVersion,
            /// <summary>
            /// Installed cabs
            /// </summary>
            InstalledCabs,
            /// <summary>
            /// Active input mode.
            /// </summary>
            ActiveIME,
            /// <summary>
            /// IsWindowsCE
            /// </summary>
            IsWindowsCE,
            /// <summary>
            /// IsPC
            /// </summary>
            IsPC,
            /// <summary>
            /// SystemInformation
            /// </summary>
            SystemInformation,
            /// <summary>
            /// ActiveProjectProjectGuid
            /// </summary>
            ActiveProjectProjectGuid,
            /// <summary>
            /// DefaultProjectPath
            /// </summary>
            DefaultProjectPath
        }
        /// <summary>
        /// SystemInformationEnum
        /// </summary>
        public enum SystemInformationEnum
        {
            /// <summary>
            /// Version of the System.Environment.
            /// </summary>
            SystemEnvironmentVersion,
            /// <summary>
            /// Platform of the OSVersion in System.Environment.
            /// </summary>
            SystemEnvironmentOSVersionPlatform,
            /// <summary>
            /// VersionString of the OSVersion in System.Environment.
            /// </summary>
            SystemEnvironmentOSVersionVersion,
            /// <summary>
            /// PrimaryScreenBounds of the Screen class.
            /// </summary>
            ScreenPrimaryScreenBounds,
            /// <summary>
            /// Logical drives and their free space.
            /// </summary>
            LogicalDrivesAndFreeSpace
        };

        /// <summary>
        /// Folder path of the first storage card.
        /// </summary>
        public const string FirstStorageCardPath = @"\Storage Card";

        /// <summary>
        /// Folder path of the second storage card.
        /// </summary>
        public const string SecondStorageCardPath = @"\Storage Card2";

        /// <summary>
        /// Value reported when no IME is preloaded.
        /// </summary>
        public const string NoPreloadedIME = "No preloaded IME";

        /// <summary>
        /// Node holding the terminal data attributes: brand, hardware, image version, platform
        /// flags and project GUIDs.
        /// </summary>
        private const string TerminalDataNodeType = "TerminalData";

        #region project constants

        /// <summary>
        /// Project folders on the flash drive and first storage card; each ends in a separator so
        /// Path.Combine appends the file name directly.
        /// </summary>
        private const string FlashDriveProjectPath = @"\FlashDrive\Project\";
        private const string StorageCardProjectPath = @"\Storage Card\Project\";
        /// <summary>
        /// Project file whose single Guid element GetProjectGuid reads.
        /// </summary>
        private const string ProjectXmlFileName = "Project.xml";

        #endregion

        /// <summary>
        /// Node holding the settings attributes ActiveIME and DefaultProjectPath.
        /// </summary>
        private const string TerminalSettings = "TerminalSettings";

        #endregion
    }
}
