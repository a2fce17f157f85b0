/*
 * Abstract connection that owns a native handle, fd, and turns reads, writes and header-plus-file
 * sends into tasks. Each protected helper checks that the connection is open, hands fd, the buffer
 * and a TaskCompletionSource to IocpEngine, then awaits the count the task completes with. A
 * result of zero or less clears fd and IsOpen, so any later helper call throws in EnsureConnected.
 * Close clears the same state and passes the old handle to IocpEngine.PostReceive only if it was
 * still set. Subclasses expose the helpers through the abstract ITransport members.
 */
namespace Connections
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Transport;

    public abstract class ConnectionBase : ITransport
    {
        // NativeIO Pointer
        IntPtr fd;

        bool connected;

        string address;
        int port;
        string host;
        int timeout;

        public abstract Task<int> ReadAsync(byte[] buffer, int offset, int count);
        public abstract Task<bool> WriteAsync(byte[] buffer, int offset, int count);

        public abstract Task<bool> SendToAsync(byte[] buffer, int offset, int count, string path, int fileOffset, int fileCount);

        public abstract void Disconnect();
        public abstract bool Enabled { get; }

        /// <summary>
        /// Runs Close when the object is collected, and swallows any exception, because an
        /// exception that escapes a finalizer ends the process.
        /// </summary>
        ~ConnectionBase()
        {
            try
            {
                Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// handle is the connection's NativeIo.OverlappedEx. Address, Port, Host and Timeout are
        /// filled as Transport.ConnectionBase(int) fills them: Timeout holds the local port.
        /// </summary>
        protected unsafe ConnectionBase(IntPtr handle)
        {
            fd = handle;
            // Dereferences handle as an OverlappedEx to get its socket, so handle must point to a
            // live struct of that type.
            IntPtr socket = (*(global::NativePlatform.NativeIo.OverlappedEx*)handle).Socket;
            var local = global::NativePlatform.WinSock.GetLocalAddress(socket);
            Host = local.Address.ToString();
            Timeout = local.Port;
            var remote = global::NativePlatform.WinSock.GetPeerAddress(socket);
            Address = remote.Address.ToString();
            Port = remote.Port;
            // Set last, once both addresses have been read, so a constructor that throws never
            // leaves a half-filled connection marked open.
            IsOpen = true;
        }

        public bool IsOpen { get => connected; private set => connected = value; }

        public string Address { get => address; private set => address = value; }

        public int Port { get => port; private set => port = value; }

        public string Host { get => host; private set => host = value; }

        public int Timeout { get => timeout; private set => timeout = value; }

        protected async Task<int> ReadChunkAsync(byte[] data, int offset, int count)
        {
            EnsureConnected();
            var tcs = new TaskCompletionSource<int>();
            IocpEngine.ReadSocket(fd, data, offset, count, tcs);
            var readLength = await tcs.Task;
            // Zero or a negative count is taken as a dropped connection: fd is cleared atomically,
            // so a later Close finds zero and posts nothing, and the caller always sees -1, never
            // 0.
            if (readLength <= 0)
            {
                Interlocked.Exchange(ref fd, IntPtr.Zero);
                IsOpen = false;
                readLength = -1;
            }

            return readLength;
        }

        protected async Task<bool> WriteAllAsync(byte[] data, int offset, int count)
        {
            EnsureConnected();
            var tcs = new TaskCompletionSource<int>();
            IocpEngine.WriteSocket(fd, data, offset, count, tcs);

            // Uses the same rule as ReadChunkAsync, but reports the drop as false instead of -1.
            if (await tcs.Task <= 0)
            {
                Interlocked.Exchange(ref fd, IntPtr.Zero);
                IsOpen = false;
                return false;
            }

            return true;
        }

        protected async Task<bool> TransferFileChunkAsync(byte[] data, int offset, int count, string local, int localOffset,
            int localCount)
        {
            EnsureConnected();
            // The file is opened read-only, and other handles may still read and write it while
            // the send runs.
            var file = global::NativePlatform.WindowsNative.CreateFile(local, global::NativePlatform.WindowsNative.FileAccessRights.GenericRead, System.IO.FileShare.Read | System.IO.FileShare.Write,
                IntPtr.Zero,
                global::NativePlatform.WindowsNative.CreationDisposition.OpenExisting, 0, IntPtr.Zero);
            // CreateFile signals failure with INVALID_HANDLE_VALUE (-1); zero is rejected as well.
            if (file == IntPtr.Zero || file == new IntPtr(-1))
                throw new Exception($"Open file error. Errno:{Marshal.GetLastWin32Error()}");

            var tcs = new TaskCompletionSource<int>();
            IocpEngine.PostSend(fd, data, offset, (uint) count, file, localOffset, (uint) localCount, tcs);
            var readLength = await tcs.Task;
            // Closed only after the awaited send has completed, so the handle stays open for the
            // whole transfer; an exception from the await skips this line.
            global::NativePlatform.WindowsNative.CloseHandle(file);

            if (readLength <= 0)
            {
                Interlocked.Exchange(ref fd, IntPtr.Zero);
                IsOpen = false;
                return false;
            }

            return true;
        }

        protected void Close()
        {
            IsOpen = false;

            // Exchange makes Close idempotent: only the first call gets the non-zero handle,
            // including a race with the finalizer.
            var ptr = Interlocked.Exchange(ref fd, IntPtr.Zero);
            if (ptr == IntPtr.Zero) return;

            IocpEngine.PostReceive(ptr);
        }

        void EnsureConnected()
        {
            // Both are checked because a failed read or write clears fd and IsOpen, and Close sets
            // IsOpen false before it clears fd.
            if (!IsOpen || fd == IntPtr.Zero)
            {
                throw new Exception("Network is not connected.");
            }
        }
    }
}
