/*
 * Base for messages sent as XML over a stream. Send saves the document and writes the message type
 * as an int, the byte length as a long and then the XML bytes. Receive reads a length and that
 * many bytes, loads them as the new document and then calls ProcessCommand, which derived classes
 * override to act on it. Both copy through CopyStream using one 1024-byte buffer per instance.
 * Status text reaches subscribers through MessageReceiving, which ITransferObject exposes along
 * with Send, Receive, the document and its CommandType attribute.
 */
using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols
{
    public abstract class InformationDocument : ITransferObject
    {
        #region Fields

        private const int BufferLength = 1024;
        protected XmlDocument m_XmlDocument;
        private MessageType m_MessageType;
        private byte[] m_Buffer = new byte[BufferLength];
        protected event EventHandler<ObjectEventArgs> m_MessageReceiving;

        #endregion

        #region Constructors

        public InformationDocument(XmlDocument xmlDocument, MessageType messageType)
        {
            m_XmlDocument = xmlDocument;
            m_MessageType = messageType;
        }

        #endregion

        #region Properties

        protected virtual XmlDocument Document
        {
            get { return m_XmlDocument; }
        }
        
        protected virtual XmlElement RootElement
        {
            get
            {
                return m_XmlDocument.DocumentElement;
            }
        }
        
        protected virtual string CommandType
        {
            get
            {
                if (m_XmlDocument != null)
                {
                    XmlElement documentElement = m_XmlDocument.DocumentElement;
                    if (documentElement != null)
                    {
                        // Reads the root's CommandType attribute; returns an empty string when
                        // there is no document or no root.
                        return documentElement.GetAttribute("CommandType");
                    }
                }
                return "";
            }
        }
        #endregion

        #region Public Methods

        protected void Send(BinaryWriter writer)
        {
            MemoryStream memoryStream = new MemoryStream();

            // The document is saved into memory first, so its byte length is known before the
            // header is written.
            m_XmlDocument.Save(memoryStream);
            long fileSize = memoryStream.Length;

            // Receive reads only the length, so whoever reads this stream must consume the int
            // message type before calling it.
            writer.Write((int)m_MessageType);
            writer.Write(fileSize);

            try
            {
                memoryStream.Position = 0;
                CopyStream(memoryStream, writer.BaseStream, fileSize);
            }
            finally
            {
                memoryStream.Close();
                writer.Flush();
            }
        }

        protected void Receive(BinaryReader reader)
        {
            MemoryStream memoryStream = new MemoryStream();

            try
            {
                // Receive starts at the length field; the int message type written by Send is not
                // read here.
                long dataLength = reader.ReadInt64();
                CopyStream(reader.BaseStream, memoryStream, dataLength);
            }
            catch (System.Exception)
            {
                // A message that can't be read whole is neither loaded nor processed: the caller
                // gets the error.
                memoryStream = null;
                throw;
            }
            finally
            {
                if (memoryStream != null)
                {
                    // A new XmlDocument replaces the old one only after the whole payload has
                    // arrived.
                    m_XmlDocument = new XmlDocument();
                    memoryStream.Position = 0;
                    try
                    {
                        // Nor is a document that is not well-formed: its XmlException reaches the
                        // caller.
                        m_XmlDocument.Load(memoryStream);
                    }
                    finally
                    {
                        memoryStream.Flush();
                        memoryStream.Close();
                    }

                    // ProcessCommand sees the newly loaded document.
                    ProcessCommand();
                }
            }
        }

        #endregion

        #region Private methods

        private void CopyStream(Stream inStream, Stream outStream, long fileLength)
        {
            int bytesToRead = 0;
            while (fileLength > 0)
            {
                // Reads at most BufferLength bytes per pass; for example, 2500 bytes go as 1024,
                // 1024 and 452. A short read simply loops again with the remainder.
                bytesToRead = (BufferLength > fileLength) ? (int)fileLength : BufferLength;
                int bytesRead = inStream.Read(m_Buffer, 0, bytesToRead);
                if (bytesRead <= 0)
                {
                    // A stream that ends before the stated length is reached raises
                    // EndOfStreamException rather than returning a short copy.
                    throw new EndOfStreamException();
                }
                outStream.Write(m_Buffer, 0, bytesRead);
                fileLength = fileLength - bytesRead;
            }
        }

        #endregion

        #region Methods

        protected virtual void ProcessCommand()
        {
        }

        #endregion

        #region Events

        protected event EventHandler<ObjectEventArgs> MessageReceiving
        {
            add { m_MessageReceiving += value; }
            remove { m_MessageReceiving -= value; }
        }

        public void FireMessageReceiving(ObjectEventArgs e)
        {
            // The event is raised on the calling thread; with no subscribers nothing happens.
            if (m_MessageReceiving != null)
            {
                m_MessageReceiving(this, e);
            }
        }

        #endregion

        void ITransferObject.Receive(BinaryReader reader)
        {
            Receive(reader);
        }

        void ITransferObject.Send(BinaryWriter writer)
        {
            Send(writer);
        }

        string ITransferObject.Name
        {
            get { throw new Exception("The method or operation is not to be implemented."); }
        }

        XmlDocument ITransferObject.Xml
        {
            get { return Document; }
        }

        string ITransferObject.CommandType
        {
            get { return CommandType; }
        }

        event EventHandler<ObjectEventArgs> ITransferObject.MessageReceiving
        {
            add { MessageReceiving += value; }
            remove { MessageReceiving -= value; }
        }
    }
}
