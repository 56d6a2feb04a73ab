/*
 * Sends and receives a file as one message. Send writes the message type, the target path, the
 * length and then the raw bytes. Receive is called after the reader has taken the type: it reads
 * the path and length, raises MessageReceiving with a progress text, creates the folder, and hands
 * the bytes to ReceiveFile. ReceiveFile is the step a subclass overrides to choose where the bytes
 * go, and CopyBytes is shared by both.
 */
using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols
{
    /// <summary>
    /// A file on the connection: its target path, its length and its bytes. The receiver writes the
    /// bytes to the target path as they arrive.
    /// </summary>
    public class TransferFile : ITransferObject
    {
        private const int BufferLength = 4096;
        private const string ReceivingFileText = "Receiving {0}";

        private readonly string m_FilePath;
        private readonly MessageType m_MessageType;
        private string m_TargetPath;

        public TransferFile(string filePath, string targetPath)
            : this(filePath, targetPath, MessageType.TransferFile)
        {
        }

        protected TransferFile(string filePath, string targetPath, MessageType messageType)
        {
            m_FilePath = filePath;
            m_TargetPath = targetPath;
            m_MessageType = messageType;
        }

        public event EventHandler<ObjectEventArgs> MessageReceiving;

        public string Name
        {
            // Name follows the target path, which Receive replaces with the sender's, so on the
            // receiving side it names the received file.
            get { return Path.GetFileName(m_TargetPath); }
        }

        public XmlDocument Xml
        {
            get { return null; }
        }

        public string CommandType
        {
            get { return string.Empty; }
        }

        public static DateTime GetLastWriteTimeUtc(string path)
        {
            return File.GetLastWriteTimeUtc(path);
        }

        public void Send(BinaryWriter writer)
        {
            using (FileStream file = File.OpenRead(m_FilePath))
            {
                writer.Write((int)m_MessageType);
                // BinaryWriter.Write(string) prefixes the text with its length, which ReadString
                // in Receive relies on.
                writer.Write(m_TargetPath);
                writer.Write(file.Length);
                // The header is flushed so that it reaches the stream before the file bytes, which
                // CopyTo writes straight to the base stream.
                writer.Flush();
                file.CopyTo(writer.BaseStream, BufferLength);
                writer.Flush();
            }
        }

        public void Receive(BinaryReader reader)
        {
            m_TargetPath = reader.ReadString();
            long length = reader.ReadInt64();

            if (MessageReceiving != null)
            {
                MessageReceiving(this, new ObjectEventArgs(string.Format(ReceivingFileText, Name)));
            }

            string folder = Path.GetDirectoryName(m_TargetPath);
            // A bare file name has no folder, so nothing is created and the file is written
            // relative to the working directory.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            ReceiveFile(reader, length, m_TargetPath);
        }

        /// <summary>
        /// Writes the file's bytes straight to the target.
        /// </summary>
        protected virtual void ReceiveFile(BinaryReader reader, long length, string targetPath)
        {
            using (FileStream file = File.Create(targetPath))
            {
                CopyBytes(reader, file, length);
            }
        }

        /// <summary>
        /// Copies length bytes; the end of the stream before then throws EndOfStreamException.
        /// </summary>
        protected static void CopyBytes(BinaryReader reader, Stream target, long length)
        {
            while (length > 0)
            {
                // Each read asks for at most BufferLength bytes, so the cast to int cannot
                // overflow; with length 10000 the reads are 4096, 4096 and 1808.
                byte[] buffer = reader.ReadBytes((int)Math.Min(BufferLength, length));
                if (buffer.Length == 0)
                {
                    throw new EndOfStreamException();
                }
                target.Write(buffer, 0, buffer.Length);
                length -= buffer.Length;
            }
        }
    }
}
