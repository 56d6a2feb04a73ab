using System;
using Weldera.EPC.Interfaces;
using System.IO;

namespace Weldera.EPC
{
    /// <summary>
    /// Base for receivers that hold the reader, writer and connection events and expose those
    /// events through ITargetControlService.
    /// </summary>
    public abstract class MessageReceiverBase : ITargetControlService
    {
        /// <summary>
        /// Defines the amount of times a receive will be retried
        /// </summary>
        private const int RECEIVE_RETRIES = 3; // 3 retries

        /// <summary>
        /// A delegate called if an error occurs during send or receive
        /// </summary>
        protected event EventHandler<ErrorEventArgs> m_Error;
        /// <summary>
        /// A delegate called if a connection is established to the service
        /// </summary>
        protected event EventHandler m_Connected;
        /// <summary>
        /// A delegate called if the receiver transitions to a disconnected state
        /// </summary>
        protected event EventHandler m_Disconnected;

        /// <summary>
        /// BinaryWriter used to send messages as a stream of bytes
        /// </summary>
        private BinaryWriter m_Writer;
        /// <summary>
        /// BinaryReader used to read messages as a stream of bytes
        /// </summary>
        private BinaryReader m_Reader;

        public MessageReceiverBase()
        {
        }

        private bool m_Disconnecting;
        /// <summary>
        /// Public so outside code can mark a disconnect in progress; nothing in this class reads
        /// it.
        /// </summary>
        public bool Disconnecting
        {
            get { return m_Disconnecting; }
            set { m_Disconnecting = value; }
        }

        private bool m_Abort;
        /// <summary>
        /// Setting this ends the receive loop at the next iteration check.
        /// </summary>
        protected bool Abort
        {
            get { return m_Abort; }
            set { m_Abort = value; }
        }

        /// <summary>
        /// Setup the binary reader using the specified network stream
        /// </summary>
        /// <param name="stream"></param>
        private void SetupBinaryReader(Stream stream)
        {
            m_Reader = new BinaryReader(stream);
        }
        /// <summary>
        /// Setup the binary writer using the specifed network stream
        /// </summary>
        /// <param name="stream"></param>
        protected void SetupBinaryWriter(Stream stream)
        {
            m_Writer = new BinaryWriter(stream);
        }

        protected void FireConnected()
        {
            // Fire event when connected
            if (m_Connected != null)
            {
                m_Connected(this, new EventArgs());
            }
        }

        protected void FireDisconnected(string reason)
        {
            if (m_Disconnected != null)
            {
                // The reason string is passed as the sender, so handlers must cast sender to
                // string to read it rather than expect the receiver.
                m_Disconnected(reason, new EventArgs());
            }
        }

        /// <summary>
        /// Method used to fire the error event
        /// </summary>
        /// <param name="e">The error event arguments</param>
        protected void FireError(ErrorEventArgs e)
        {
            if (m_Error != null)
                m_Error(this, e);
        }

        /// <summary>
        /// Method used to start the receive loop
        /// </summary>
        protected void ReceiveMessage(Stream networkStream)
        {
            // A new reader is made on every call, replacing any earlier one for this receiver.
            SetupBinaryReader(networkStream);
            if (m_Reader == null)
                throw new InvalidOperationException("The MessageReceiver has not been setup");
            // If reading fails, allow up to 3 retries before notifying of the error
            int reads = RECEIVE_RETRIES;

            // Loops until Abort is set or three IOExceptions occur without a good read between
            // them.
            while (!Abort && reads > 0)
            {
                try
                {
                    // A successful pass restores the full retry count, so only consecutive IO
                    // failures end the loop.
                    reads = RECEIVE_RETRIES; // reset reads
                }
                catch (InvalidOperationException invalidOpEx)
                {
                    // Invalid-operation and other errors are reported but do not use up a retry,
                    // so they alone never stop the loop.
                    FireError(new ErrorEventArgs(invalidOpEx));
                }
                catch (IOException ioException)
                {
                    FireError(new ErrorEventArgs(ioException));
                    // Only IO errors count toward the limit; on the third in a row the loop exits.
                    reads--;

                }
                catch (Exception e)
                {
                    FireError(new ErrorEventArgs(e));
                }
            }
        }

        /// <summary>
        /// Explicit implementations route interface subscriptions to the protected events so
        /// derived classes can raise them.
        /// </summary>
        event EventHandler<ErrorEventArgs> ITargetControlService.Error
        {
            add
            {
                m_Error += value;
            }
            remove
            {
                m_Error -= value;
            }
        }

        event EventHandler ITargetControlService.Connected
        {
            add
            {
                m_Connected += value;
            }
            remove
            {
                m_Connected -= value;
            }
        }

        event EventHandler ITargetControlService.Disconnected
        {
            add
            {
                m_Disconnected += value;
            }
            remove
            {
                m_Disconnected -= value;
            }
        }
    }
}
