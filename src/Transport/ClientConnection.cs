/*
 * Wraps an accepted socket descriptor as a transport whose read, write, file-send and disconnect
 * calls each forward straight to the matching ConnectionBase routine. Enabled always reports
 * false.
 */
using System.Threading.Tasks;

namespace Transport
{
    public sealed class ClientConnection : ConnectionBase
    {
        /// <summary>
        /// Internal, so only code in this assembly can wrap a descriptor; the base constructor
        /// validates it and reads both endpoints.
        /// </summary>
        internal ClientConnection(int fd) : base(fd) { }

        public override bool Enabled
        {
            get
            {
                return false;
            }
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            return await this.ReceiveCore(buffer, offset, count);
        }

        public override async Task<bool> WriteAsync(byte[] buffer, int offset, int count)
        {
            return await this.SendCore(buffer, offset, count);
        }

        public override void Disconnect()
        {
            this.CloseSocket();
        }

        public override async Task<bool> SendToAsync(byte[] buffer, int offset, int count, string path, int fileOffset, int fileCount)
        {
            return await this.SendFileCore(buffer, offset, count, path, fileOffset, fileCount);
        }
    }
}
