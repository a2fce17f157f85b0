/*
 * Owns one socket descriptor behind ITransport and supplies the receive, send, file-send and close
 * routines that subclasses forward to. Each I/O routine checks that the connection is open, starts
 * an IoHelpers operation that completes a TaskCompletionSource, and awaits it; a failed or short
 * result closes the socket. Closing happens at most once because the descriptor is atomically
 * swapped to zero.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Codes;

namespace Transport
{
    public abstract class ConnectionBase : ITransport
    {
        private int socketFd;

        public abstract Task<int> ReadAsync(byte[] buffer, int offset, int count);

        public abstract Task<bool> WriteAsync(byte[] buffer, int offset, int count);

        public abstract Task<bool> SendToAsync(byte[] buffer, int offset, int count, string path, int fileOffset, int fileCount);

        public abstract void Disconnect();

        public abstract bool Enabled { get; }

        public bool IsOpen { get; private set; }

        public string Address { get; private set; }

        public int Port { get; private set; }

        public string Host { get; private set; }

        public int Timeout { get; private set; }

        protected ConnectionBase(int fd)
        {
            // Descriptors below 3 are rejected, so zero stays free as the closed marker.
            if (fd < 3)
            {
                throw new ArgumentException("sockfd is null.");
            }
            this.socketFd = fd;
            IPEndPoint local = LibcApi.GetLocalAddress(fd);
            this.Host = local.Address.ToString();
            this.Timeout = local.Port;
            IPEndPoint peer = LibcApi.GetPeerAddress(fd);
            this.Address = peer.Address.ToString();
            this.Port = peer.Port;
            this.IsOpen = true;
        }

        /// <summary>
        /// Releases the descriptor if nothing closed it earlier; exceptions are swallowed because
        /// they must not escape a finalizer.
        /// </summary>
        ~ConnectionBase()
        {
            try
            {
                this.CloseSocket();
            }
            catch
            {
            }
        }

        protected void CloseSocket()
        {
            // Only the caller that swaps out a nonzero value goes on to release it; later callers
            // see 0 and return.
            int num = Interlocked.Exchange(ref this.socketFd, 0);
            if (num == 0)
            {
                return;
            }
            this.IsOpen = false;
            IoHelpers.ReleaseHandle(num);
        }

        protected async Task<int> ReceiveCore(byte[] buffer, int offset, int count)
        {
            this.EnsureConnected();
            TaskCompletionSource<int> completion = new TaskCompletionSource<int>();
            IoHelpers.StartReceive(this.socketFd, buffer, offset, count, completion);
            int received = await completion.Task;
            // A negative result closes the socket and is reported as -1; zero passes through
            // unchanged.
            if (received >= 0)
            {
                return received;
            }
            this.CloseSocket();
            return -1;
        }

        protected async Task<bool> SendCore(byte[] buffer, int offset, int count)
        {
            this.EnsureConnected();
            TaskCompletionSource<int> completion = new TaskCompletionSource<int>();
            IoHelpers.StartSend(this.socketFd, buffer, offset, count, completion);
            // Only a positive byte count counts as success; zero or a negative result closes the
            // socket.
            if (await completion.Task > 0)
            {
                return true;
            }
            this.CloseSocket();
            return false;
        }

        protected async Task<bool> SendFileCore(byte[] buffer, int offset, int count, string path, int fileOffset, int fileCount)
        {
            this.EnsureConnected();
            // Any descriptor below 1 is treated as failure and raises before anything is sent.
            int fileFd = LibcApi._libc__open(path, 0, 0);
            if (fileFd < 1)
            {
                throw new Exception("File Not Found.");
            }
            TaskCompletionSource<int> completion = new TaskCompletionSource<int>();
            IoHelpers.StartFileTransfer(this.socketFd, buffer, offset, count, fileFd, fileOffset, fileCount, completion);
            int sent = await completion.Task;
            // The file is closed after the transfer finishes, before the result is judged.
            LibcApi.Close(fileFd);
            // Success needs every byte of both parts: for example, count 100 and fileCount 4000
            // must report exactly 4100 sent.
            if (sent == count + fileCount)
            {
                return true;
            }
            this.CloseSocket();
            return false;
        }

        private void EnsureConnected()
        {
            if (!this.IsOpen || this.socketFd == 0)
            {
                throw new Exception("Network is not connected.");
            }
        }
    }
}
