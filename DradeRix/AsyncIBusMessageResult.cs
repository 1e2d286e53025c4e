using System;
using System.Net.Sockets;

namespace DradeRix
{
    /// <summary>
    ///     Class that represents an asynchronous operation
    /// </summary>
    public class AsyncIBusMessageResult
    {
        /// <inheritdoc />
        public AsyncIBusMessageResult(NetworkStream networkStream, int byteCount, string customInfo = "")
            : this(networkStream, new PingMessage(), byteCount, customInfo)
        {
        }

        /// <inheritdoc />
        public AsyncIBusMessageResult(NetworkStream networkStream, iIBusMessage ibusMessage, int byteCount,
            string customInfo = "")
        {
            if (networkStream == null) throw new ArgumentNullException("networkStream");
            if (ibusMessage == null) throw new ArgumentNullException("ibusMessage");
            NetworkStream = networkStream;
            IBusMessage = ibusMessage;
            // A non-positive count is stored as -1, so callers can test for "no fixed length"
            // instead of zero.
            NumberOfBytesToRead = (byteCount > 0) ? byteCount : -1;
            // Allocated from the raw count, so a negative byteCount throws OverflowException here
            // rather than yielding an empty buffer.
            Buffer = new byte[byteCount];
            CustomInfo = customInfo;
        }

        /// <summary>
        /// Set once in the constructor and never null; both constructors reject a null stream.
        /// </summary>
        public NetworkStream NetworkStream { get; private set; }
        public iIBusMessage IBusMessage { get; private set; }
        public int NumberOfBytesToRead { get; private set; }
        public byte[] Buffer { get; set; }
        /// <summary>
        /// Bytes of Buffer filled so far, so a read that returns fewer bytes is continued.
        /// </summary>
        public int BytesRead { get; private set; }

        /// <summary>
        /// Ends a read begun with this object as its state and returns true once NumberOfBytesToRead
        /// bytes are in. A short read keeps its bytes, reads the rest into Buffer with the same
        /// callback and returns false. A read of 0 bytes (the session was closed) or a stream that
        /// was closed while the read was pending returns false and starts no read, which ends the
        /// receive chain.
        /// </summary>
        public bool EndRead(IAsyncResult tAsyncResult, AsyncCallback tCallback)
        {
            int cBytesRead;
            try
            {
                cBytesRead = NetworkStream.EndRead(tAsyncResult);
            }
            catch (Exception)
            {
                return false;
            }
            if (cBytesRead == 0)
            {
                return false;
            }
            BytesRead += cBytesRead;
            if (BytesRead < NumberOfBytesToRead)
            {
                NetworkStream.BeginRead(Buffer, BytesRead, NumberOfBytesToRead - BytesRead, tCallback, this);
                return false;
            }
            return true;
        }
    

        /// <summary>
        ///     Gets any data associated with this async operation.
        /// </summary>
        public string CustomInfo { get; private set; }
    }
}
