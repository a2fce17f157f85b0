/*
 * Creates a listening IPv4 TCP socket in the constructor, then Start runs AcceptLoop on a
 * background thread. That loop accepts clients, makes each nonblocking with Nagle disabled, wraps
 * it in a ClientConnection and passes it to onAccept. A failure while preparing or handing off a
 * client shuts down and closes that descriptor, and the loop keeps accepting.
 */
using System;
using System.Threading;
using Codes;
using Connections;
using NativePlatform;

namespace Transport
{
    internal class SocketListener
    {
        private int listenSocket;

        private bool isSecure;

        private int port;

        private uint address;

        /// <summary>
        /// Receives every accepted connection on the accept thread, so a slow handler delays the
        /// next accept.
        /// </summary>
        private Action<ITransport> onAccept;

        private static readonly ushort InetDomain = 2;

        private static readonly ushort StreamType = 1;

        private static readonly ushort InetFamily = 2;

        private static readonly ushort DefaultProtocol = 0;

        private static readonly ushort Protocol = SocketListener.DefaultProtocol;

        private const int DeferAcceptOption = 9;

        public static readonly int ReuseAddressOption = 2;

        public static readonly ushort SolSocketLevel = 1;

        public unsafe SocketListener(string host, ushort port, bool isSecure, Action<ITransport> onAccept)
        {
            this.port = (int)port;
            this.isSecure = isSecure;
            this.onAccept = onAccept;
            this.address = Ipv4Parser.Parse(host);
            int socket = LibcApi.Socket(SocketListener.InetDomain, SocketListener.StreamType, SocketListener.Protocol);
            int enable = 1;
            // Address reuse is set before Bind, since it only affects binding that follows.
            LibcApi.SetSockOpt(socket, SocketListener.SolSocketLevel, SocketListener.ReuseAddressOption, &enable, 4);
            PlatformInfo.SockAddrIn sockAddr = new PlatformInfo.SockAddrIn(host, port);
            // A bind failure throws with the errno read from GetLastError.
            if (LibcApi.Bind(socket, &sockAddr, (uint)sizeof(PlatformInfo.SockAddrIn)) == -1)
            {
                ResultCode error = LibcApi.GetLastError();
                throw new Exception("绑定Socket到侦听地址失败. Errno: " + error.ToString());
            }
            // Backlog of 2048 pending connections; the kernel may cap it lower.
            LibcApi.Listen(socket, 2048);
            // The listener asks for at least 3 seconds of deferred accept; the value actually
            // applied is discarded.
            SocketListener.EnsureDeferAccept(socket, 3);
            this.listenSocket = socket;
        }

        public void Start()
        {
            // Each call starts one accept thread, so calling Start twice would run two loops on
            // the same socket.
            new Thread(new ThreadStart(this.AcceptLoop))
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            }.Start();
        }

        private unsafe void AcceptLoop()
        {
            while (true)
            {
                // peer and length are reset each pass because Accept writes the peer address and its
                // actual length.
                PlatformInfo.SockAddrIn peer = default(PlatformInfo.SockAddrIn);
                int length = sizeof(PlatformInfo.SockAddrIn);
                int client = LibcApi.Accept(this.listenSocket, &peer, &length);
                if (client < 0)
                {
                    // EAGAIN and EINTR retry at once and EMFILE retries after 50 ms. Any other
                    // error ends the loop, and no further connections are accepted.
                    switch (LibcApi.GetLastError())
                    {
                    case ResultCode.EAGAIN:
                        continue;
                    case ResultCode.EINTR:
                        continue;
                    case ResultCode.EMFILE:
                        Thread.Sleep(50);
                        continue;
                    case ResultCode.EINVAL:
                        return;
                    default:
                        return;
                    }
                }
                try
                {
                    // The call is repeated while it fails with EINTR.
                    do
                    {
                    }
                    while (LibcApi.SetNonBlocking(client, true) == -1 && LibcApi.GetLastError() == ResultCode.EINTR);
                    // A failure to disable Nagle is only logged; the connection is still used.
                    if (LibcApi.SetNoDelay(client, true) == -1)
                    {
                        Console.WriteLine("为新SOCKET设置NoDelay属性失败. Errno=" + LibcApi.GetLastError());
                    }
                    // The ClientConnection constructor reads both endpoints and may throw, which
                    // lands in the generic catch.
                    ClientConnection connection = new ClientConnection(client);
                    this.onAccept(connection);
                }
                catch (ThreadAbortException)
                {
                    // The abort is reset and ends the loop instead of propagating.
                    Thread.ResetAbort();
                    break;
                }
                catch
                {
                    // Any other failure, including one thrown by onAccept, shuts down and closes
                    // the client, and accepting continues.
                    LibcApi.Shutdown(client, 2);
                    LibcApi.Close(client);
                }
            }
        }

        /// <summary>
        /// Raises TCP_DEFER_ACCEPT (at level 6, IPPROTO_TCP) to at least minimum seconds. It
        /// returns 0 if the first read fails, the current value if already high enough, otherwise
        /// the value read back, which may differ from minimum.
        /// </summary>
        public static unsafe int EnsureDeferAccept(int socket, int minimum)
        {
            int level = 6;
            int seconds = 0;
            int length = 4;
            if (LibcApi.GetSockOpt(socket, level, SocketListener.DeferAcceptOption, &seconds, &length) != 0)
            {
                return 0;
            }
            // Worked example: with minimum 3, a current value of 5 returns 5 untouched, while a
            // current value of 0 is set to 3 and the read-back value is returned.
            if (seconds >= minimum)
            {
                return seconds;
            }
            seconds = minimum;
            LibcApi.SetSockOpt(socket, level, SocketListener.DeferAcceptOption, &seconds, 4);
            // Both are reset so that a failed read-back returns 0 rather than the requested value.
            seconds = 0;
            length = 4;
            LibcApi.GetSockOpt(socket, level, SocketListener.DeferAcceptOption, &seconds, &length);
            return seconds;
        }
    }
}
