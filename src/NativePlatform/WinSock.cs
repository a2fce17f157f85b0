/*
 * Thin P/Invoke wrappers over Winsock for Windows. CreateSocket starts Winsock 2.2 on its first
 * call and then creates sockets. Bind, Listen, the option helpers and the address helpers wrap the
 * plain calls. Receive and Send issue single-buffer overlapped WSARecv and WSASend. Accept and
 * Disconnect call AcceptEx and DisconnectEx through function pointers that WSAIoctl fetches once
 * and static fields cache, so the first call to each needs a valid socket for the lookup.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NativePlatform
{
    /// <summary>
    /// Windows socket interop (ws2_32 and mswsock). AcceptEx and DisconnectEx are reached through
    /// the extension pointers that WSAIoctl hands out.
    /// </summary>
    internal static unsafe class WinSock
    {
        const string Ws2 = "ws2_32.dll";

        /// <summary>
        /// The WSAIoctl control code that GetExtension uses to fetch an extension function's
        /// pointer by its GUID.
        /// </summary>
        const uint GetExtensionFunctionPointer = 0xC8000006;

        /// <summary>
        /// The GUIDs that GetExtension passes to WSAIoctl to look up AcceptEx and DisconnectEx.
        /// </summary>
        static readonly Guid AcceptExId = new Guid(0xb5367df1, 0xcbac, 0x11cf, 0x95, 0xca, 0x00, 0x80, 0x5f, 0x48, 0xa1, 0x92);

        static readonly Guid DisconnectExId = new Guid(0x7fda2e11, 0x8630, 0x436f, 0xa0, 0x31, 0xf5, 0x36, 0xa6, 0xee, 0xc1, 0x57);

        /// <summary>
        /// Cached delegates, filled on the first Accept or Disconnect. The pointer found through
        /// that first socket is reused for every later socket.
        /// </summary>
        static AcceptExFn acceptEx;

        static DisconnectExFn disconnectEx;

        /// <summary>
        /// Starts at 0. Interlocked.Exchange in CreateSocket turns it to 1, so only one caller runs
        /// WSAStartup.
        /// </summary>
        static int started;

        /// <summary>
        /// Only the value this code passes to shutdown: 2 stops both sending and receiving.
        /// </summary>
        internal enum ShutdownHow : int
        {
            Both = 2,
        }

        /// <summary>
        /// 997 means the overlapped call was queued and its result arrives later through the
        /// completion.
        /// </summary>
        internal enum WsaError : int
        {
            IoPending = 997,
        }

        /// <summary>
        /// TRANSMIT_FILE_BUFFERS: bytes sent before and after the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TransmitFileBuffers
        {
            public IntPtr Head;
            public uint HeadLength;
            public IntPtr Tail;
            public uint TailLength;
        }

        /// <summary>
        /// WSABUF: the length comes first, then the pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WsaBuffer
        {
            /// <summary>
            /// The sequential layout lets this struct be passed by pointer straight to WSARecv and
            /// WSASend.
            /// </summary>
            public uint Length;
            public IntPtr Pointer;
        }

        #region native
        /// <summary>
        /// WSAStartup fills a WSADATA at data. It returns its error code directly instead of
        /// through WSAGetLastError.
        /// </summary>
        [DllImport(Ws2)]
        static extern int WSAStartup(ushort version, byte* data);

        /// <summary>
        /// On failure this returns INVALID_SOCKET, and CreateSocket passes that value on unchanged.
        /// </summary>
        [DllImport(Ws2, SetLastError = true)]
        static extern IntPtr WSASocketW(int family, int type, int protocol, IntPtr protocolInfo, uint group, uint flags);

        [DllImport(Ws2, SetLastError = true)]
        static extern int bind(IntPtr socket, PlatformInfo.SockAddrIn* address, int length);

        [DllImport(Ws2, SetLastError = true)]
        static extern int listen(IntPtr socket, int backlog);

        [DllImport(Ws2, SetLastError = true)]
        static extern int setsockopt(IntPtr socket, int level, int name, void* value, int length);

        [DllImport(Ws2, SetLastError = true)]
        static extern int shutdown(IntPtr socket, int how);

        [DllImport(Ws2, SetLastError = true)]
        static extern int closesocket(IntPtr socket);

        [DllImport(Ws2, SetLastError = true)]
        static extern int getpeername(IntPtr socket, PlatformInfo.SockAddrIn* address, int* length);

        [DllImport(Ws2, SetLastError = true)]
        static extern int getsockname(IntPtr socket, PlatformInfo.SockAddrIn* address, int* length);

        [DllImport(Ws2)]
        static extern int WSAGetLastError();

        /// <summary>
        /// Used only with GetExtensionFunctionPointer, and only synchronously, with no overlapped
        /// structure and no completion routine.
        /// </summary>
        [DllImport(Ws2, SetLastError = true)]
        static extern int WSAIoctl(IntPtr socket, uint code, void* input, uint inputLength, void* output, uint outputLength,
            uint* bytesReturned, IntPtr overlapped, IntPtr completionRoutine);

        [DllImport(Ws2, SetLastError = true)]
        static extern int WSARecv(IntPtr socket, WsaBuffer* buffers, uint bufferCount, uint* bytesReceived, uint* flags,
            IntPtr overlapped, IntPtr completionRoutine);

        [DllImport(Ws2, SetLastError = true)]
        static extern int WSASend(IntPtr socket, WsaBuffer* buffers, uint bufferCount, uint* bytesSent, uint flags,
            IntPtr overlapped, IntPtr completionRoutine);

        /// <summary>
        /// BOOL TransmitFile(SOCKET hSocket, HANDLE hFile, DWORD nNumberOfBytesToWrite,
        /// DWORD nNumberOfBytesPerSend, LPOVERLAPPED lpOverlapped,
        /// LPTRANSMIT_FILE_BUFFERS lpTransmitBuffers, DWORD dwReserved);
        /// </summary>
        [DllImport("mswsock.dll")]
        internal static extern bool TransmitFile(IntPtr socket, IntPtr file, uint bytesToWrite, uint bytesPerSend, IntPtr overlapped,
            TransmitFileBuffers* buffers, uint flags);

        /// <summary>
        /// Delegate shapes matching AcceptEx and DisconnectEx. Marshal turns the pointers that
        /// WSAIoctl returns into these types.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        delegate bool AcceptExFn(IntPtr listenSocket, IntPtr acceptSocket, void* output, uint receiveLength, uint localAddressLength,
            uint remoteAddressLength, uint* bytesReceived, IntPtr overlapped);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        delegate bool DisconnectExFn(IntPtr socket, IntPtr overlapped, uint flags, uint reserved);
        #endregion

        /// <summary>
        /// WSASocketW; Winsock 2.2 is started on the first call.
        /// </summary>
        public static IntPtr CreateSocket(AddressFamily family, SocketType type, ProtocolType protocol, IntPtr protocolInfo, uint group, uint flags)
        {
            // Exchange returns the old value, so only the call that sees 0 runs WSAStartup.
            if (System.Threading.Interlocked.Exchange(ref started, 1) == 0)
            {
                // Room for the WSADATA that WSAStartup fills. Its contents are never read.
                byte* data = stackalloc byte[512];
                // 0x0202 requests version 2.2, the same number in both the major and minor bytes.
                int error = WSAStartup(0x0202, data);
                if (error != 0)
                {
                    throw new Exception("WSAStartup failed. Error: " + error);
                }
            }
            // The enum values are passed as their ints. The caller has to check for
            // INVALID_SOCKET, because no exception is thrown here.
            return WSASocketW((int)family, (int)type, (int)protocol, protocolInfo, group, flags);
        }

        /// <summary>
        /// Builds an IPv4 sockaddr from the address text and port through PlatformInfo.SockAddrIn,
        /// then binds. Any nonzero result throws with the WSA error code.
        /// </summary>
        public static void Bind(IntPtr socket, string address, ushort port)
        {
            PlatformInfo.SockAddrIn sockAddr = new PlatformInfo.SockAddrIn(address, port);
            if (bind(socket, &sockAddr, sizeof(PlatformInfo.SockAddrIn)) != 0)
            {
                throw new Exception("绑定Socket到侦听地址失败. WSA error: " + WSAGetLastError());
            }
        }

        /// <summary>
        /// Returns setsockopt's result as it is: 0 on success, or SOCKET_ERROR with the code
        /// available from GetLastError.
        /// </summary>
        public static int SetSocketOption(IntPtr socket, SocketOptionLevel level, SocketOptionName name, void* value, int length)
        {
            return setsockopt(socket, (int)level, (int)name, value, length);
        }

        /// <summary>
        /// These return the raw Winsock result. The Winsock error is kept per thread, so
        /// GetLastError has to be read on the same thread before any other Winsock call.
        /// </summary>
        public static int Listen(IntPtr socket, int backlog) => listen(socket, backlog);

        public static int Shutdown(IntPtr socket, ShutdownHow how) => shutdown(socket, (int)how);

        public static int Close(IntPtr socket) => closesocket(socket);

        public static int GetLastError() => WSAGetLastError();

        /// <summary>
        /// Casts through short to use IPAddress's 16-bit overload. On a little-endian machine, port
        /// 8080 (0x1F90) arrives as 0x901F and comes back as 0x1F90.
        /// </summary>
        public static ushort NetworkToHostOrder(ushort value) => (ushort)IPAddress.NetworkToHostOrder((short)value);

        /// <summary>
        /// The length goes in as the size of SockAddrIn and is written back by getpeername. The
        /// endpoint is built from the struct's address and port.
        /// </summary>
        public static IPEndPoint GetPeerAddress(IntPtr socket)
        {
            PlatformInfo.SockAddrIn sockaddr = default;
            int length = sockaddr.SizeOf();
            getpeername(socket, &sockaddr, &length);
            return new IPEndPoint((long)sockaddr.GetAddress(), sockaddr.GetPort());
        }

        /// <summary>
        /// Works like GetPeerAddress, but for the socket's own bound address, through getsockname.
        /// </summary>
        public static IPEndPoint GetLocalAddress(IntPtr socket)
        {
            PlatformInfo.SockAddrIn sockaddr = default;
            int length = sockaddr.SizeOf();
            getsockname(socket, &sockaddr, &length);
            return new IPEndPoint((long)sockaddr.GetAddress(), sockaddr.GetPort());
        }

        /// <summary>
        /// WSARecv of one buffer; 0 or SOCKET_ERROR (-1), with WSA_IO_PENDING when it goes on in
        /// the background.
        /// </summary>
        public static int Receive(IntPtr socket, IntPtr buffer, int count, IntPtr overlapped)
        {
            // A single WSABUF over the caller's buffer. For an overlapped read, that memory must
            // stay valid and fixed until the completion arrives.
            WsaBuffer wsaBuffer = new WsaBuffer { Length = (uint)count, Pointer = buffer };
            // flags is both input and output for WSARecv, so it starts at 0, meaning no MSG_
            // flags. bytes is discarded, because the count reaches the caller through the
            // overlapped completion.
            uint bytes = 0, flags = 0;
            return WSARecv(socket, &wsaBuffer, 1, &bytes, &flags, overlapped, IntPtr.Zero);
        }

        public static int Send(IntPtr socket, IntPtr buffer, int count, IntPtr overlapped)
        {
            WsaBuffer wsaBuffer = new WsaBuffer { Length = (uint)count, Pointer = buffer };
            uint bytes = 0;
            // Flags 0 makes this a plain send. As in Receive, the byte count is left to the
            // completion.
            return WSASend(socket, &wsaBuffer, 1, &bytes, 0, overlapped, IntPtr.Zero);
        }

        /// <summary>
        /// AcceptEx with no receive data; the two addresses go to output.
        /// </summary>
        public static bool Accept(IntPtr listenSocket, IntPtr acceptSocket, byte* output, int addressLength, IntPtr overlapped)
        {
            // The lookup uses the first listening socket this method sees, and the result serves
            // every later call.
            if (acceptEx == null)
            {
                acceptEx = GetExtension<AcceptExFn>(listenSocket, AcceptExId);
            }
            uint bytes = 0;
            // A receive length of 0 makes AcceptEx complete as soon as a connection arrives,
            // without waiting for data. output receives addressLength bytes for the local address,
            // then the same amount for the remote one.
            return acceptEx(listenSocket, acceptSocket, output, 0, (uint)addressLength, (uint)addressLength, &bytes, overlapped);
        }

        /// <summary>
        /// DisconnectEx; flags 0x02 (TF_REUSE_SOCKET) leaves the socket ready for AcceptEx.
        /// </summary>
        public static bool Disconnect(IntPtr socket, IntPtr overlapped, uint flags, uint reserved)
        {
            // Resolved once through the first socket passed here, like AcceptEx in Accept.
            if (disconnectEx == null)
            {
                disconnectEx = GetExtension<DisconnectExFn>(socket, DisconnectExId);
            }
            return disconnectEx(socket, overlapped, flags, reserved);
        }

        /// <summary>
        /// Asks the socket's provider for the extension function named by id. WSAIoctl writes a
        /// pointer-sized function address into function.
        /// </summary>
        static T GetExtension<T>(IntPtr socket, Guid id) where T : Delegate
        {
            IntPtr function = IntPtr.Zero;
            uint bytes = 0;
            if (WSAIoctl(socket, GetExtensionFunctionPointer, &id, (uint)sizeof(Guid), &function, (uint)IntPtr.Size, &bytes,
                IntPtr.Zero, IntPtr.Zero) != 0)
            {
                // A failed lookup throws, so the first Accept or Disconnect fails with the WSA
                // error instead of calling through a null pointer.
                throw new Exception("WSAIoctl failed. WSA error: " + WSAGetLastError());
            }
            // Wraps the native address in a delegate of type T, whose signature has to match the
            // native function.
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }
    }
}
