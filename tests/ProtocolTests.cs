/*
 * Tests the protocol messages in memory, without sockets. Transfer writes a message to a
 * MemoryStream, rewinds it, reads the int32 type header, lets MessageObjectFactory make the
 * matching object and receives into it, as the server does. Ask passes a command through Transfer
 * twice, once to the server and once back to the client, and parses the reply. Each test gets its
 * own temporary folder for files and SQLite databases, removed in Dispose. Several tests also
 * write registry keys and restore the ones they change in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols;
using CommunicationServer.Protocols.Interfaces;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    public class ProtocolTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder; the Guid
        /// keeps parallel runs apart.
        /// </summary>
        private readonly string m_Folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "protocol-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // The recursive delete removes everything a test wrote, including subfolders and
            // databases.
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// Sends the object and receives it on the other side as the server does.
        /// </summary>
        internal static ITransferObject Transfer(ITransferObject sent)
        {
            var stream = new MemoryStream();
            sent.Send(new BinaryWriter(stream));
            // The stream is rewound so the reader starts at the type header that Send wrote first.
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            // The int32 header chooses the object type, so the caller does not need to know which
            // kind of message was sent.
            ITransferObject received = MessageObjectFactory.CreateTransferObject((MessageType)reader.ReadInt32());
            received.Receive(reader);
            return received;
        }

        /// <summary>
        /// The terminal processes the command and sends it back; the reply as the client reads it.
        /// </summary>
        private static CommandParser Ask(CommandParser command)
        {
            // The inner Transfer receives the command as the server does, which gives the reply
            // document. The outer Transfer carries that object back and receives it as the client
            // reads it.
            XmlDocument reply = Transfer(Transfer(new Command(command.GetCommandDocument()))).Xml;
            // CommandParser takes the document by ref, so the reply needs a local variable.
            return new CommandParser(ref reply);
        }

        private static CommandParser NewCommand(CommandTypes type)
        {
            var command = new CommandParser();
            command.CommandType = type;
            return command;
        }

        private string NewFile(string relativePath, string text = "x")
        {
            // relativePath may contain folders, which are created first; the default text makes
            // the file non-empty.
            string path = Path.Combine(m_Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The database is an SQLite file even with an .sdf name, as the SqlServerCe stub here
        /// opens SQLite. With the system table, the rows hold SchemaVersion 3 and DataVersion 7 as
        /// strings typed Int64, which the TerminalInfo test expects back as numbers. Without it,
        /// the file has only an unrelated table.
        /// </summary>
        private static void MakeDatabase(string path, bool withSystemTable)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = withSystemTable
                        ? "CREATE TABLE NEO_SYSTEMTABLE (Name TEXT, ValueType TEXT, ValueAsString TEXT);" +
                          "INSERT INTO NEO_SYSTEMTABLE VALUES ('SchemaVersion', 'Int64', '3'), ('DataVersion', 'Int64', '7');"
                        : "CREATE TABLE Other (Id INTEGER);";
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void TerminalInfoDescribesTheTerminalAndItsActiveProject()
        {
            string project = NewFile("project/Project.exe");
            // The Guid in Project.xml is what the reply should report as ActiveProjectProjectGuid.
            NewFile("project/Project.xml", "<Project><Guid>1234-abcd</Guid></Project>");
            NewFile("project/Sub/Page.txt");
            MakeDatabase(Path.Combine(m_Folder, "project/Data.sdf"), true);
            MakeDatabase(Path.Combine(m_Folder, "project/Empty.sdf"), false);
            // ActiveProject points at Project.exe and DefaultProjectPath at the test folder; both
            // should appear in the reply.
            RegistryHelper.SetRegistryKeyValue(Registry.LocalMachine, @"SOFTWARE\Beijers\Project", "ActiveProject", project);
            RegistryHelper.SetRegistryKeyValue(Registry.LocalMachine, @"SOFTWARE\Beijers\Project", "DefaultProjectPath", m_Folder);
            // Mono keeps registry key names in lower case.
            using (RegistryKey cab = Registry.LocalMachine.CreateSubKey(@"Software\Apps\Weldera Electronics AB keyboard"))
            {
                // An Instl value of 1 marks the cab as installed; the reply should list it as just
                // "keyboard".
                cab.SetValue("Instl", 1, RegistryValueKind.DWord);
            }

            CommandParser command = NewCommand(CommandTypes.TerminalInfo);
            command.AddCommand(CommandEnum.DirectoryInfo, CommandDataType.Attribute, "Name", "DirectoryInfo");
            // Asks for the folder named activeproject, as the client example does.
            command.AddNode(command.GetNode("DirectoryInfo", "Name", "DirectoryInfo", true), "Folder", "Name", "activeproject", false);
            CommandParser reply = Ask(command);
            TerminalInfo info = reply.TerminalInfo;

            Assert.Equal(CommandTypes.Response, reply.CommandType);
            Assert.Equal(CommandTypes.TerminalInfo, reply.ResponseType);
            Assert.Equal("PC", info.TerminalBrandName);
            // Brand and hardware ids arrive as the strings "0", matching the values the BeHwApi
            // stub gives for a PC.
            Assert.Equal("0", info.TerminalBrandID);
            Assert.Equal("0", info.TerminalHwID);
            Assert.True(info.IsPC);
            Assert.False(info.IsWindowsCE);
            Assert.Equal("", info.ImageVersion);
            // ImageVersion is empty, yet the attribute is still written.
            Assert.NotNull(reply.RootNode.SelectSingleNode("TerminalData/@ImageVersion"));
            Assert.True(info.HasSystemInformation);
            Assert.Contains("ScreenPrimaryScreenBounds", info.SystemInformation.Keys);
            Assert.True(info.HasCabInfo);
            Assert.Equal(new[] { "keyboard" }, info.InstalledCabs);
            Assert.Equal(m_Folder, info.DefaultProjectPath);
            Assert.Equal("1234-abcd", info.ActiveProjectProjectGuid);
            Assert.True(info.HasFileInfo);
            Assert.NotEmpty(info.GetFileFromXml(project).GetAttribute("Date"));
            // Page.txt lies in a subfolder, so finding it shows that the listing goes below the
            // project folder.
            Assert.NotNull(reply.GetNode("File", "Name", "Page.txt", false));

            DatabaseInfo database = info.GetDatabaseInfo(Path.Combine(m_Folder, "project/Data.sdf"));
            Assert.Equal("Data.sdf", database.Name);
            Assert.Equal(3, database.SchemaVersion);
            // Both numbers come from the NEO_SYSTEMTABLE rows that MakeDatabase wrote.
            Assert.Equal(7, database.DataVersion);

            // A database without the system table has no system table values.
            string emptyPath = Path.Combine(m_Folder, "project/Empty.sdf");
            Assert.Empty(info.GetFileFromXml(emptyPath).SelectNodes("SystemTableInfo/SystemTableValue"));
            DatabaseInfo empty = info.GetDatabaseInfo(emptyPath);
            // A database without the system table reports -1 for both versions.
            Assert.Equal(-1, empty.SchemaVersion);
            Assert.Equal(-1, empty.DataVersion);
        }

        /// <summary>
        /// Builds the same DirectoryInfo structure as the client example, with one file to keep,
        /// named without its folder.
        /// </summary>
        private CommandParser DeleteFilesCommand(string folder, string keep)
        {
            CommandParser command = NewCommand(CommandTypes.DeleteFiles);
            command.AddCommand(CommandEnum.DirectoryInfo, CommandDataType.Attribute, "Name", "DirectoryInfo");
            XmlElement folderElement = command.AddNode(command.GetNode("DirectoryInfo", "Name", "DirectoryInfo", true), "Folder", "Name", folder, false);
            command.AddNode(folderElement, "File", "Name", keep, false);
            return command;
        }

        [Fact]
        public void DeleteFilesKeepsTheListedFilesAndWritesTheSettings()
        {
            string keep = NewFile("folder/Keep.txt");
            string gone = NewFile("folder/Gone.txt");
            // Gone.dll lies in a subfolder, so its removal shows that deletion also covers files
            // below the named folder.
            string goneBelow = NewFile("folder/Sub/Gone.dll");
            string unloadFile = NewFile("Keyboard.unload");
            const string fontLinkKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\FontLink\SystemLink";
            // An old font link is set first; afterwards only Tahoma remains, so the command
            // replaces the existing values.
            RegistryHelper.SetRegistryKeyValue(Registry.LocalMachine, fontLinkKey, "Old", "old.ttf");
            const string cabKey = @"Software\Apps\Weldera Electronics AB keyboard";
            using (RegistryKey cab = Registry.LocalMachine.CreateSubKey(cabKey))
            {
                cab.SetValue("Instl", 1, RegistryValueKind.DWord);
                cab.SetValue("UnloadFile", unloadFile);
                // MarkedForDelete starts at "0", so the uninstall below should only mark the cab.
                cab.SetValue("MarkedForDelete", "0");
            }
            // The current preload value is saved because the command overwrites it; finally
            // restores it.
            string preload = RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser, @"keyboard layout\Preload\2", "Default");

            CommandParser command = DeleteFilesCommand(Path.Combine(m_Folder, "folder"), "Keep.txt");
            // This IME code is expected in the Default value of keyboard layout\Preload\2.
            command.AddCommand(CommandEnum.TerminalSettings, CommandDataType.Attribute, "DefaultIME", "e0010411");
            command.AddCommand(CommandEnum.FontLinkData, CommandDataType.Attribute, "Name", "FontLinkData");
            XmlElement link = command.AddNode(command.GetNode("FontLinkData", "Name", "FontLinkData", true), "Link", "Font", "Tahoma", false);
            // The semicolon-separated Data becomes a multi-string value with one entry per part:
            // two here.
            command.AddNodeAttribute(link, "Data", "msgothic.ttc,MS UI Gothic;gulim.ttc,Gulim");
            command.AddCommand(CommandEnum.UninstallCab, CommandDataType.Attribute, "Uninstall", "Cab");
            command.AddNode(command.GetNode("UninstallCab", "Uninstall", "Cab", true), "Cab", "Uninstall", "keyboard", false);
            try
            {
                CommandParser reply = Ask(command);

                Assert.Equal(CommandTypes.DeleteFiles, reply.ResponseType);
                // An empty Error means the command succeeded.
                Assert.Equal("", reply.Error);
                Assert.True(File.Exists(keep));
                Assert.False(File.Exists(gone));
                Assert.False(File.Exists(goneBelow));
                Assert.Equal("e0010411", RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser, @"keyboard layout\Preload\2", "Default"));
                using (RegistryKey fontLinks = Registry.LocalMachine.OpenSubKey(fontLinkKey))
                {
                    Assert.Equal(new[] { "Tahoma" }, fontLinks.GetValueNames());
                    // The value is a multi-string, so it is read as string[].
                    Assert.Equal(new[] { "msgothic.ttc,MS UI Gothic", "gulim.ttc,Gulim" }, (string[])fontLinks.GetValue("Tahoma"));
                }
                // A cabinet not yet marked for delete is marked, not unloaded.
                Assert.Equal("1", RegistryHelper.GetCabMarkedForDeleteValue("keyboard"));
            }
            finally
            {
                RegistryHelper.SetRegistryKeyValue(Registry.CurrentUser, @"keyboard layout\Preload\2", "Default", preload);
                // The cab key is removed so that later tests do not see it as installed.
                Registry.LocalMachine.DeleteSubKeyTree(cabKey);
            }
        }

        [Fact]
        public void AFailedDeleteIsReportedInTheReplysError()
        {
            string locked = NewFile("folder/Locked.txt");
            // Even root cannot delete an immutable file.
            Process.Start("chattr", "+i " + locked).WaitForExit();
            try
            {
                // The keep list names Other.txt, which does not exist, so Locked.txt is a deletion
                // target.
                CommandParser reply = Ask(DeleteFilesCommand(Path.Combine(m_Folder, "folder"), "Other.txt"));

                // The error starts with the full path of the file that could not be deleted.
                Assert.StartsWith("Error deleting " + locked, reply.Error);
                Assert.True(File.Exists(locked));
            }
            finally
            {
                // The immutable flag is cleared in finally, since Dispose could not delete the
                // folder otherwise.
                Process.Start("chattr", "-i " + locked).WaitForExit();
            }
        }

        [Fact]
        public void TransferReadyAnswersAndPreloadsAKeyboardLayout()
        {
            const string preloadKey = @"keyboard layout\Preload\1";
            string preload = RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser, preloadKey, "Default");
            // The value is cleared first, so the expected 00000409 can only have been written by
            // the command.
            RegistryHelper.SetRegistryKeyValue(Registry.CurrentUser, preloadKey, "Default", "");
            try
            {
                CommandParser reply = Ask(NewCommand(CommandTypes.TransferReady));

                Assert.Equal(CommandTypes.Response, reply.CommandType);
                Assert.Equal(CommandTypes.TransferReady, reply.ResponseType);
                Assert.Equal("00000409", RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser, preloadKey, "Default"));
            }
            finally
            {
                RegistryHelper.SetRegistryKeyValue(Registry.CurrentUser, preloadKey, "Default", preload);
            }
        }

        [Fact]
        public void FileBackupAnswersWithAResponse()
        {
            CommandParser reply = Ask(NewCommand(CommandTypes.FileBackup));

            Assert.Equal(CommandTypes.Response, reply.CommandType);
            Assert.Equal(CommandTypes.FileBackup, reply.ResponseType);
        }

        [Fact]
        public void AnUnknownCommandGetsAnError()
        {
            var document = new XmlDocument();
            document.LoadXml("<CommandRoot Type=\"99\"/>");
            // Type 99 with no CommandType attribute is reported as a corrupt document.
            Assert.Equal("Corrupt document", Ask(new CommandParser(ref document)).Error);

            document.LoadXml("<CommandRoot Type=\"99\" CommandType=\"Reboot\"/>");
            // Once CommandType is present but names no known command, the error changes to
            // "Unknown command".
            Assert.Equal("Unknown command", Ask(new CommandParser(ref document)).Error);
        }

        [Fact]
        public void ACommandCutShortOrNotWellFormedIsNotProcessed()
        {
            var sent = new MemoryStream();
            ((ITransferObject)new Command(NewCommand(CommandTypes.TerminalInfo).GetCommandDocument())).Send(new BinaryWriter(sent));
            // The last 5 bytes are dropped. The type header is still readable, but Receive runs
            // out of data.
            var cut = new BinaryReader(new MemoryStream(sent.ToArray(), 0, (int)sent.Length - 5));
            Assert.Equal(MessageType.Command, (MessageType)cut.ReadInt32());
            Assert.Throws<EndOfStreamException>(() => ((ITransferObject)new Command(null)).Receive(cut));

            var broken = new MemoryStream();
            var writer = new BinaryWriter(broken);
            // After the type header, Receive reads an int64 byte count and then that many bytes.
            // Nine is the exact length of "<CommandR", so all bytes arrive and the failure comes
            // only from parsing the XML.
            writer.Write(9L);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("<CommandR"));
            broken.Position = 0;
            Assert.Throws<XmlException>(() => ((ITransferObject)new Command(null)).Receive(new BinaryReader(broken)));
        }

        [Fact]
        public void TransferFileWritesTheSameBytesAtTheTargetPath()
        {
            // The source is 10,000 bytes, and the target folders do not exist yet.
            string source = NewFile("source.bin", new string('a', 10000));
            string target = Path.Combine(m_Folder, "target/folder/copy.bin");
            string receiving = null;

            var stream = new MemoryStream();
            new TransferFile(source, target).Send(new BinaryWriter(stream));
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            Assert.Equal(MessageType.TransferFile, (MessageType)reader.ReadInt32());
            // The empty name and path are filled in from the stream by Receive.
            ITransferObject received = new TransferFile(string.Empty, string.Empty);
            received.MessageReceiving += (sender, e) => receiving = (string)e.Object;
            received.Receive(reader);

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            // Name is only the file name, not the target path.
            Assert.Equal("copy.bin", received.Name);
            Assert.Contains("copy.bin", receiving);
        }

        [Fact]
        public void TransferMemoryStreamFileWritesTheFileOnlyWhenAllBytesHaveArrived()
        {
            string path = NewFile("memory.bin", new string('b', 5000));
            byte[] bytes = File.ReadAllBytes(path);
            var stream = new MemoryStream();
            new TransferMemoryStreamFile(path).Send(new BinaryWriter(stream));
            // The source is deleted after sending, so any file found at path later can only have
            // come from the stream.
            File.Delete(path);

            var broken = new MemoryStream(stream.ToArray(), 0, (int)stream.Length - 1);
            // The copy lacks the last byte; position 4 skips the int32 type header that Receive
            // does not read.
            broken.Position = 4;
            Assert.Throws<EndOfStreamException>(() => new TransferMemoryStreamFile(string.Empty).Receive(new BinaryReader(broken)));
            // A receive cut short leaves no file behind.
            Assert.False(File.Exists(path));

            // The full stream is rewound to its header, so the factory must map the type to
            // TransferMemoryStreamFile.
            stream.Position = 0;
            var reader = new BinaryReader(stream);
            ITransferObject received = MessageObjectFactory.CreateTransferObject((MessageType)reader.ReadInt32());
            Assert.IsType<TransferMemoryStreamFile>(received);
            received.Receive(reader);
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }
    }
}
