namespace TinyFox.OwinEngine
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// owin.RequestBody: exactly the Content-Length bytes of the request, the bytes already read
    /// past the head first.
    /// </summary>
    internal sealed class RequestBodyStream : Stream
    {
        private readonly HttpConnection connection;
        private readonly long length;
        private long remaining;
        private bool broken;

        public RequestBodyStream(HttpConnection connection, long length)
        {
            this.connection = connection;
            this.length = length;
            this.remaining = length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return this.length; } }

        public override long Position
        {
            // Counts the bytes handed out so far, from 0 up to Length.
            get { return this.length - this.remaining; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The synchronous read blocks on the asynchronous one.
            return this.ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Returns 0 without touching the connection once the body is used up.
            if (this.remaining <= 0 || count <= 0)
            {
                return 0;
            }
            // The count is clamped to what is left, so a read never takes bytes of a following
            // pipelined request. The cast cannot overflow because the minimum is at most count.
            int read = await this.connection.ReadAsync(buffer, offset, (int)Math.Min(count, this.remaining));
            if (read <= 0)
            {
                // The connection ended before the body did.
                this.broken = true;
                // Zeroing remaining makes every later read end at once, which also stops the loop
                // in SkipAsync.
                this.remaining = 0;
                return 0;
            }
            this.remaining -= read;
            return read;
        }

        /// <summary>
        /// Reads past what the app left unread, so that the next request starts at its head.
        /// False when the connection ended first.
        /// </summary>
        public async Task<bool> SkipAsync()
        {
            byte[] scratch = new byte[8192];
            while (await this.ReadAsync(scratch, 0, scratch.Length, CancellationToken.None) > 0)
            {
            }
            // The loop ends both at the body's end and when the connection ends, and only broken
            // tells the two apart.
            return !this.broken;
        }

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

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
