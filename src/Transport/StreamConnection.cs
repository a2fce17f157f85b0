/*
 * Concrete stream connection. Each ITransport member forwards to the matching ConnectionBase
 * helper, so the open checks, the clearing of the handle and the result rules all come from the
 * base class.
 */
namespace Transport
{
    using System;
    using System.Threading.Tasks;

    // TCP / Stream
    public sealed class StreamConnection : global::Connections.ConnectionBase
    {
        /// <summary>
        /// fd is passed to the base constructor, which reads the local and peer addresses from it.
        /// </summary>
        internal StreamConnection(IntPtr fd) : base(fd)
        {
        }

        public override bool Enabled => false;

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            return await ReadChunkAsync(buffer, offset, count);
        }

        public override async Task<bool> WriteAsync(byte[] buffer, int offset, int count)
        {
            return await WriteAllAsync(buffer, offset, count);
        }

        public override void Disconnect() => Close();

        /// <summary>
        /// Sends buffer bytes first, then fileCount bytes of the file at path from fileOffset;
        /// returns false once the connection has dropped.
        /// </summary>
        public override async Task<bool> SendToAsync(byte[] buffer, int offset, int count, string path, int fileOffset, int fileCount)
        {
            return await TransferFileChunkAsync(buffer, offset, count, path, fileOffset, fileCount);
        }

    }
}
