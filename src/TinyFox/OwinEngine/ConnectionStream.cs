/*
 * Adapts HttpConnection to a Stream for WebSocketConnection. Reads go through
 * HttpConnection.ReadAsync, so bytes buffered past the request head come back before new socket
 * data. Writes go straight to the transport. The Begin and End pairs wrap those tasks in a
 * SocketAsyncResult, which a task continuation completes, and the End methods block until it has.
 */
namespace TinyFox.OwinEngine
{
    using global::Codes;

    using System;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// The connection as a stream, for WebSocketConnection. EndRead gives what the transport's
    /// ReadAsync gave: 0 on the idle timeout, -1 when the peer has gone. BeginRead and BeginWrite
    /// return a SocketAsyncResult.
    /// </summary>
    internal sealed class ConnectionStream : Stream
    {
        /// <summary>
        /// Reads go through the connection and writes through its Transport. The stream holds no
        /// buffer of its own.
        /// </summary>
        private readonly HttpConnection connection;

        public ConnectionStream(HttpConnection connection)
        {
            this.connection = connection;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        /// <summary>
        /// Kept for callers; the transport's own wait bounds each read.
        /// </summary>
        public override int ReadTimeout { get; set; }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks the calling thread until the read finishes. A transport 0 or -1 comes back as
            // the count, not as an exception.
            return this.connection.ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // WriteAsync reports a closed connection by returning false, and this turns that into
            // an IOException.
            if (!this.connection.Transport.WriteAsync(buffer, offset, count).GetAwaiter().GetResult())
            {
                throw new IOException("The connection is closed.");
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            SocketAsyncResult result = new SocketAsyncResult(callback, state);
            // The continuation can run before or after BeginRead returns. EndRead waits on the
            // result either way.
            this.connection.ReadAsync(buffer, offset, count).ContinueWith(task =>
            {
                // A faulted or cancelled read completes with Result -1 and HasError true. That is
                // the same -1 the transport gives when the peer has gone. Aborted is never set
                // here.
                bool failed = task.Status != TaskStatus.RanToCompletion;
                result.Complete(failed ? -1 : task.Result, failed, false, false);
            });
            return result;
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            SocketAsyncResult result = (SocketAsyncResult)asyncResult;
            // Blocks until the continuation has called Complete, then returns its count, which can
            // be 0 or -1 without any exception.
            result.Wait();
            return result.Result;
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            SocketAsyncResult result = new SocketAsyncResult(callback, state);
            this.connection.Transport.WriteAsync(buffer, offset, count).ContinueWith(task =>
            {
                // Success needs both a task that ran to completion and a true result. Result is
                // then count, and otherwise -1.
                bool written = task.Status == TaskStatus.RanToCompletion && task.Result;
                result.Complete(written ? count : -1, !written, false, false);
            });
            return result;
        }

        /// <summary>
        /// Unlike Write, a failed BeginWrite raises nothing here. The failure shows only through
        /// HasError on the result.
        /// </summary>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            ((SocketAsyncResult)asyncResult).Wait();
        }

        /// <summary>
        /// The stream keeps no write buffer of its own, so Flush has nothing to do.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
