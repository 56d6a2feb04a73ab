/*
 * Handles a received command document. ProcessCommand, called by the base class once the XML is
 * loaded, reads the root Type attribute through a lazily built CommandParser and runs the matching
 * handler. Each handler rewrites the same document into a reply by setting Type to Response and
 * ResponseType to the request, and raises MessageReceiving with a status text. DeleteFiles does
 * the real work: it uninstalls listed CABs, syncs the preload IME and font link registry values,
 * then deletes files under each listed directory unless they are kept, unregistering
 * self-registering modules first. Failures are written to the document's Error element.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols
{
    public class Command : InformationDocument
    {
        #region Fields

        private CommandParser m_CommandParser;

        #endregion

        #region Constructors

        public Command(XmlDocument xmlDocument)
            : base(xmlDocument, MessageType.Command)
        {
        }

        #endregion

        #region Base class overloads

        protected override void ProcessCommand()
        {
            // The getter parses Type with Enum.Parse, so a missing Type yields None and a Type
            // that names no CommandTypes value throws there. The default branch therefore only
            // sees CommandTypes values that have no case here.
            switch (CommandsParser.CommandType)
            {
                // None and Response need no action and leave the document as received.
                case CommandTypes.None:
                    break;

                case CommandTypes.Response:
                    break;

                case CommandTypes.TerminalInfo:
                    GetTerminalInfo();
                    break;

                case CommandTypes.DeleteFiles:
                    DeleteFiles();
                    break;

                case CommandTypes.TransferReady:
                    TransferReady();
                    break;

                case CommandTypes.FileBackup:
                    BackupFile();
                    break;

                default:
                    UnknownCommand();
                    break;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Created on first use, which from ProcessCommand is after Receive has loaded
        /// m_XmlDocument. The parser is then kept for later calls.
        /// </summary>
        private CommandParser CommandsParser
        {
            get
            {
                if (m_CommandParser == null)
                {
                    m_CommandParser = new CommandParser(ref m_XmlDocument);
                }
                return m_CommandParser;
            }
        }

        #endregion

        #region Private Properties

        private string SendingTerminalInfoText
        {
            get { return "Sending terminal info"; }
        }

        private string DeletingFilesText
        {
            get { return "Deleting files"; }
        }

        private string ErrorDeletingFilesText
        {
            get { return "Error deleting {0} ({1})."; }
        }

        private string SendingFilesText
        {
            get { return "Sending files"; }
        }

        private string TransferReadyText
        {
            get { return "Transfer Ready"; }
        }

        private string CorruptDocumentText
        {
            get { return "Corrupt document"; }
        }

        private string UnknownCommandText
        {
            get { return "Unknown command"; }
        }

        #endregion

        #region Private methods

        private void GetTerminalInfo()
        {
            FireMessageReceiving(new ObjectEventArgs(SendingTerminalInfoText));

            // Turns the request into a response: for example, a TerminalInfo request leaves
            // Type="Response" and ResponseType="TerminalInfo" on the root.
            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.TerminalInfo;
        }

        private void DeleteFiles()
        {
            FireMessageReceiving(new ObjectEventArgs(DeletingFilesText));

            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.DeleteFiles;

            // The registry steps run before the directory walk and even when the document lists no
            // directories, because the early return below only skips the file deletion.
            UninstallCabs();
            UpdatePreloadIMEValue();
            SetFontLinkRegistryData();
            
            XmlElement dirInfoElement = GetDirectoryInfo();
            if (dirInfoElement == null)
            {
                return;
            }

            foreach (XmlNode node in dirInfoElement.ChildNodes)
            {
                XmlElement directoryElement = node as XmlElement;
                if (directoryElement == null)
                {
                    continue;
                }

                // Each child element names a directory in its Name attribute; directories that do
                // not exist on this device are skipped.
                string path = directoryElement.GetAttribute("Name");
                if (!Directory.Exists(path))
                {
                    continue;
                }

                // The whole file list is built before any deletion, so deleting files does not
                // disturb the directory enumeration.
                List<string> fileList = new List<string>();
                GetFiles(path, fileList);
                DeleteFiles(directoryElement, fileList.ToArray());
            }
        }

        /// <summary>
        /// Acts only when the document has a FontLinkData element. It then clears all existing font
        /// link registry values and writes one value per Link child from its Font and Data
        /// attributes. An empty FontLinkData therefore clears them all, and a missing one leaves
        /// the registry as it is.
        /// </summary>
        private void SetFontLinkRegistryData()
        {
            XmlElement fontLinkParentElement = GetFontLinkParentElement();
            if (fontLinkParentElement == null)
            {
                return;
            }

            RegistryHelper.DeleteAllFontLinkRegistryValues();

            foreach (XmlNode node in fontLinkParentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.Name == "Link")
                {
                    RegistryHelper.WriteFontLinkRegistryValues(element.GetAttribute("Font"), element.GetAttribute("Data"));
                }
            }
        }

        /// <summary>
        /// Copies DefaultIME from the TerminalSettings node into the "Default" value of HKCU
        /// keyboard layout\Preload\2, writing and flushing the registry only when the two differ.
        /// </summary>
        private void UpdatePreloadIMEValue()
        {
            string defaultIMEValue = GetDefaultIMEInfo();
            string preloadIMEValue = RegistryHelper.GetRegistryKeyValue(Microsoft.Win32.Registry.CurrentUser, "keyboard layout\\Preload\\2", "Default");

            if (defaultIMEValue != preloadIMEValue)
            {
                RegistryHelper.SetRegistryKeyValue(Microsoft.Win32.Registry.CurrentUser, "keyboard layout\\Preload\\2", "Default", defaultIMEValue);
                RegistryHelper.FlushRegistry();
            }
        }

        /// <summary>
        /// Uninstall cabinets that have been installed and has a uninstall path in the registry
        /// </summary>
        private void UninstallCabs()
        {
            XmlElement uninstallCabInfoElement = GetUninstallCabInfo();
            if (uninstallCabInfoElement != null)
            {
                // Only CABs the registry reports as installed are considered. Each child of the
                // UninstallCab node names one in its Uninstall attribute, and empty names are
                // skipped.
                IList<string> cabIDs = RegistryHelper.GetInstalledCabs();

                foreach (XmlNode element in uninstallCabInfoElement.ChildNodes)
                {
                    XmlNode uninstallNode = element.Attributes.GetNamedItem("Uninstall");
                    if (uninstallNode != null)
                    {
                        string cabName = uninstallNode.Value;
                        if (!string.IsNullOrEmpty(cabName) && cabIDs.Contains(cabName))
                        {
                            UninstallCab(cabName);
                        }
                    }
                }
            }
        }

        private static void UninstallCab(string cabName)
        {
            if (string.IsNullOrEmpty(cabName))
            {
                return;
            }

            // Are we going to uninstall?
            string path = RegistryHelper.GetUnloadFilePath(cabName);
            string dllMarked = RegistryHelper.GetCabMarkedForDeleteValue(cabName);
            // Uninstalls at once when the marked-for-delete value is empty or "1". For any other
            // value the cab is only marked, and only if its unload file exists.
            if (string.IsNullOrEmpty(dllMarked) || dllMarked == "1")
            {
                // Uninstall it
                CabHelper.Uninstall(path, cabName);
                return;
            }

            // Mark the key board for delete
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                RegistryHelper.MarkKeyboardForDelete(cabName);
            }
        }

        /// <summary>
        /// Collects every file below the directory depth first, adding the files of subdirectories
        /// before the directory's own. For example, if A holds subfolder B with x, plus file y, the
        /// list is A\B\x, then A\y.
        /// </summary>
        private void GetFiles(string directory, List<string> fileList)
        {
            string[] directories = Directory.GetDirectories(directory);
            foreach (string dir in directories)
            {
                GetFiles(dir, fileList);
            }

            string[] files = Directory.GetFiles(directory);
            foreach (string file in files)
            {
                fileList.Add(file);
            }
        }

        /// <summary>
        /// For each file: it is skipped when already gone or kept. Otherwise it is loaded without
        /// resolving imports to check whether it self-registers, unregistered if so, and then
        /// deleted.
        /// </summary>
        private void DeleteFiles(XmlElement directoryElement, string[] files)
        {
            foreach (string fileWithPath in files)
            {
                // If the file does not exist or should not be deleted
                if (!File.Exists(fileWithPath) || IsInKeepList(directoryElement, fileWithPath))
                {
                    continue;
                }

                try
                {
                    // Do they have a function library?
                    using (ICOMHelper com = COMHelperFactory.CreateComHelper(fileWithPath, true))
                    {
                        if (com.ShouldSelfRegister())
                        {
                            com.SelfUnregister();
                        }
                    }
                    // Delete file
                    File.Delete(fileWithPath);
                }
                catch (System.Exception exception)
                {
                    // A failure is written into the Error element and the loop goes on with the
                    // next file.
                    CommandsParser.Error = string.Format(ErrorDeletingFilesText, fileWithPath, exception.ToString());
                }
            }
        }

        /// <summary>
        /// A file is kept when the directory element has a File entry found by its short name and
        /// that entry's Name is not empty. A null directory element keeps nothing.
        /// </summary>
        private bool IsInKeepList(XmlElement directoryElement, string fileWithPath)
        {
            if (directoryElement == null)
            {
                return false;
            }

            string fileName = Path.GetFileName(fileWithPath);
            XmlElement fileElement = GetFileElement(directoryElement, fileName);

            // If no element
            if (fileElement == null)
            {
                return false;
            }

            // If the attribute exist ... return true else return false.
            return !string.IsNullOrEmpty(fileElement.GetAttribute("Name"));
        }

        private XmlElement GetUninstallCabInfo()
        {
            return CommandsParser.GetNode(CommandEnum.UninstallCab.ToString(),
                                          "Uninstall", "Cab", true);
        }

        private string GetDefaultIMEInfo()
        {
            return CommandsParser.GetNodeAttributeFromName(CommandEnum.TerminalSettings.ToString(), "DefaultIME");
        }

        private XmlElement GetDirectoryInfo()
        {
            return CommandsParser.GetNode(CommandEnum.DirectoryInfo.ToString(),
                                          "Name", CommandEnum.DirectoryInfo.ToString(), true);
        }

        private XmlElement GetFontLinkParentElement()
        {
            return CommandsParser.GetNode(CommandEnum.FontLinkData.ToString(),
                                          "Name", CommandEnum.FontLinkData.ToString(), true);
        }

        private XmlElement GetFileElement(XmlElement directoryElement, string shortName)
        {
            return CommandsParser.GetNode(directoryElement, "File", "Name", shortName, false);
        }

        private void BackupFile()
        {
            FireMessageReceiving(new ObjectEventArgs(SendingFilesText));

            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.FileBackup;
        }

        protected virtual void TransferReady()
        {
            FireMessageReceiving(new ObjectEventArgs(TransferReadyText));

            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.TransferReady;

            // Besides answering, a TransferReady request also sets the preload registry keys.
            RegistryHelper.SetPreloadRegistryKeys();
        }

        private void UnknownCommand()
        {
            // CommandType here is the base property that reads the root's CommandType attribute,
            // not the parser's Type. An empty value marks the document as corrupt; anything else
            // marks the command as unknown.
            if (CommandType == string.Empty)
            {
                CommandsParser.Error = CorruptDocumentText;
            }
            else
            {
                CommandsParser.Error = UnknownCommandText;
            }
        }

        #endregion
    }
}
