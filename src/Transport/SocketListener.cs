using System;
using System.Threading;
using Codes;
using Connections;
using NativePlatform;

namespace Transport
{
    /// <summary>
    /// Binds a listening socket at construction and accepts connections on a dedicated thread.
    /// </summary>
    internal class SocketListener
    {
        private int listenSocket;

        private bool flag;

        private int port;

        private uint address;

        private Action<ITransport> onAccept;

        private static readonly ushort InetDomain = 2;

        private static readonly ushort StreamType = 1;

        private static readonly ushort InetFamily = 2;

        private static readonly ushort DefaultProtocol = 0;

        private static readonly ushort Protocol = SocketListener.DefaultProtocol;

        private const int DeferAcceptOption = 9;

        public static readonly int ReuseAddressOption = 2;

        public static readonly ushort SolSocketLevel = 1;

        public unsafe SocketListener(string host, ushort port, bool flag, Action<ITransport> onAccept)
        {
            this.port = (int)port;
            this.flag = flag;
            this.onAccept = onAccept;
            this.address = Ipv4Parser.Parse(host);
            int num = LibcApi.Socket((int)SocketListener.InetDomain, (int)SocketListener.StreamType, (int)SocketListener.Protocol);
            int num2 = 1;
            // The reuse option lets a restart bind the port while old connections linger.
            LibcApi.SetSockOpt(num, (int)SocketListener.SolSocketLevel, SocketListener.ReuseAddressOption, &num2, 4);
            PlatformInfo.SockAddrIn sockAddr = new PlatformInfo.SockAddrIn(host, port);
            // A bind failure throws with the errno, and the socket is left unassigned.
            if (LibcApi.Bind(num, &sockAddr, (uint)sizeof(PlatformInfo.SockAddrIn)) == -1)
            {
                ResultCode error = LibcApi.GetLastError();
                throw new Exception("绑定Socket到侦听地址失败. Errno: " + error.ToString());
            }
            // The backlog is 2048 pending connections.
            LibcApi.Listen(num, 2048);
            SocketListener.EnsureBufferSize(num, 3);
            this.listenSocket = num;
        }

        public void Start2()
        {
            // A background thread, so the accept loop does not keep the process alive.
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
                // peer and num are reset each pass because Accept writes the peer address and its
                // actual length.
                PlatformInfo.SockAddrIn peer = default(PlatformInfo.SockAddrIn);
                int num = sizeof(PlatformInfo.SockAddrIn);
                int num2 = LibcApi.Accept(this.listenSocket, &peer, &num);
                if (num2 < 0)
                {
                    // Code11 and Code4 retry at once and Code24 retries after 50 ms. Any other
                    // error ends the loop, and no further connections are accepted.
                    switch (LibcApi.GetLastError())
                    {
                    case ResultCode.Code11:
                        continue;
                    case ResultCode.Code4:
                        continue;
                    case ResultCode.Code24:
                        Thread.Sleep(50);
                        continue;
                    case ResultCode.Code22:
                        return;
                    default:
                        return;
                    }
                }
                try
                {
                    // The call is repeated while it fails with Code4.
                    do
                    {
                    }
                    while (LibcApi.SetNonBlocking(num2, true) == -1 && LibcApi.GetLastError() == ResultCode.Code4);
                    if (LibcApi.SetNoDelay(num2, true) == -1)
                    {
                        // A NoDelay failure is only logged; the connection is still used.
                        Console.WriteLine("为新SOCKET设置NoDelay属性失败. Errno=" + LibcApi.GetLastError());
                    }
                    ClientConnection connection = new ClientConnection(num2);
                    this.onAccept(connection);
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                    break;
                }
                catch
                {
                    // If wrapping or the callback throws, the socket is shut down and closed so
                    // the descriptor is not lost.
                    LibcApi.Shutdown(num2, 2);
                    LibcApi.Close(num2);
                }
            }
        }

        /// <summary>
        /// Raises option 9 at level 6 to at least minimum. It returns 0 if the first read fails,
        /// the current value if already high enough, otherwise the value read back, which may
        /// differ from minimum.
        /// </summary>
        public static unsafe int EnsureBufferSize(int socket, int minimum)
        {
            int num = 6;
            int num2 = 0;
            int num3 = 4;
            if (LibcApi.GetSockOpt(socket, num, 9, &num2, &num3) != 0)
            {
                return 0;
            }
            if (num2 >= minimum)
            {
                return num2;
            }
            num2 = minimum;
            LibcApi.SetSockOpt(socket, num, 9, &num2, 4);
            num2 = 0;
            num3 = 4;
            LibcApi.GetSockOpt(socket, num, 9, &num2, &num3);
            return num2;
        }
    }
}
