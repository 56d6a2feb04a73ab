using System.IO;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// A file on the connection, as TransferFile, sent to the same path on the other side, whose
    /// bytes are gathered in memory: the file is written only once all of them have arrived.
    /// </summary>
    public class TransferMemoryStreamFile : TransferFile
    {
        public TransferMemoryStreamFile(string targetPath)
            : base(targetPath, targetPath, MessageType.TransferMemoryStreamFile)
        {
        }

        protected override void ReceiveFile(BinaryReader reader, long length, string targetPath)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                CopyBytes(reader, memoryStream, length);
                File.WriteAllBytes(targetPath, memoryStream.ToArray());
            }
        }
    }
}
