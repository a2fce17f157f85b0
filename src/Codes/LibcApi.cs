/*
 * Binds libc socket, file, pthread, poll and epoll functions at runtime and exposes them as static
 * wrappers. The static constructor opens libc.so.6 through LibDl. It then walks the static fields
 * whose names start with _libc__, looks up the symbol each name encodes, and stores a delegate of
 * the field's type there. The wrappers call those delegates, pinning managed arrays where a
 * pointer is needed, and some fields are internal and writable so other code can call them
 * directly. Nested structs mirror native layouts, and epoll events are converted between a packed
 * and an aligned form depending on the process architecture.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using NativePlatform;

namespace Codes
{
    /// <summary>
    /// Every member is static, and first use of any of them runs the static constructor. If libc
    /// can't be opened that constructor throws, and the type can't be used for the rest of the
    /// process.
    /// </summary>
    static unsafe class LibcApi
    {
        /// <summary>
        /// The versioned library name, passed to dlopen as it stands.
        /// </summary>
        const string LIBC_NAME = "libc.so.6";

        /// <summary>
        /// The name after _libc__ is the libc symbol the field is bound to. A field whose symbol
        /// isn't found stays null, and calling its wrapper then throws NullReferenceException.
        /// </summary>
        static readonly SocketFn _libc__socket;
        static readonly ConnectBytesFn _libc__connect;
        /// <summary>
        /// The 1_ prefix is dropped when loading, so this field binds the same connect symbol as
        /// _libc__connect but through a delegate taking a SockAddrIn pointer instead of a byte
        /// array.
        /// </summary>
        static readonly ConnectSockAddrFn _libc__1_connect;
        static readonly BindBytesFn _libc__bind;
        static readonly BindSockAddrFn _libc__1_bind;
        static readonly ListenFn _libc__listen;
        static readonly AcceptFn _libc__accept;
        static readonly AcceptSockAddrFn _libc__1_accept;
        static readonly SetSockOptFn _libc__setsockopt;
        static readonly GetSockOptFn _libc__getsockopt;
        /// <summary>
        /// Internal and not readonly, so code outside this class can invoke it directly; the loader
        /// fills it the same way as the readonly fields.
        /// </summary>
        internal static WriteRawFn _libc__writev;
        internal static GetPeerNameFn _libc__1_getpeername;
        static readonly GetSockNameFn _libc__1_getsockname;
        static readonly RecvPtrFn _libc__recv;
        static readonly SendPtrFn _libc__send;
        internal static SendFileFn _libc__sendfile;
        static readonly ShutdownFn _libc__shutdown;
        static readonly CloseFn _libc__close;
        internal static IoCtlFn _libc__ioctl;
        static readonly FcntlFn _libc__fcntl;
        internal static OpenFn _libc__open;
        static readonly ReadFn _libc__read;
        static readonly WriteFn _libc__write;
        internal static SocketPairFn _libc__socketpair;
        internal static GetTimeOfDayFn _libc__gettimeofday;
        internal static UnameFn _libc__uname;
        internal static ForkFn _libc__fork;
        internal static Dup2Fn _libc__dup2;
        internal static KillFn _libc__kill;
        static readonly MutexInitFn _libc__pthread_mutex_init;
        static readonly MutexLockFn _libc__pthread_mutex_lock;
        static readonly MutexUnlockFn _libc__pthread_mutex_unlock;
        static readonly MutexDestroyFn _libc__pthread_mutex_destroy;
        static readonly CondInitFn _libc__pthread_cond_init;
        static readonly CondWaitFn _libc__pthread_cond_wait;
        static readonly CondTimedWaitFn _libc__pthread_cond_timedwait;
        static readonly CondSignalFn _libc__pthread_cond_signal;
        static readonly CondBroadcastFn _libc__pthread_cond_broadcast;
        static readonly CondDestroyFn _libc__pthread_cond_destroy;
        static readonly PollFn _libc__poll;

        /// <summary>
        /// epoll_create, epoll_ctl and epoll_wait; EpollControl and EpollWait adapt the event
        /// layout before calling the last two.
        /// </summary>
        static readonly EpollCreateFn _libc__epoll_create;
        static readonly EpollCtlFn _libc__epoll_ctl;
        internal static EpollWaitFn _libc__epoll_wait;

        /// <summary>
        /// Used only by SetLinger as the level and option name for setsockopt.
        /// </summary>
        const int SOL_SOCKET = 1;
        const int SO_LINGER = 13;

        /// <summary>
        /// Runs once, before any field is read. Field initializers such as PackedEpollEvent have
        /// already run by the time this body starts.
        /// </summary>
        static LibcApi()
        {
            // Method groups taken as delegates so the loader below reads like the C calls;
            // LibDl.Lookup returns zero whenever dlerror reports a failure after dlsym.
            Func<string, nint> dlopen = LibDl.Open;
            Func<nint, string, nint> dlsym = LibDl.Lookup;

            // load library
            var libHandle = dlopen(LIBC_NAME);

            // Both zero and -1 count as failure, and no field is bound in that case.
            if (libHandle == IntPtr.Zero || libHandle == new IntPtr(-1))
            {
                throw new Exception($"Error load libarray: Can't found '{LIBC_NAME}'");
            }

            // load imports
            foreach (var field in typeof(LibcApi).GetTypeInfo().DeclaredFields)
            {
                // Constants and other fields such as LIBC_NAME, SOL_SOCKET and PackedEpollEvent
                // don't carry the prefix and are skipped.
                if (field.Name.StartsWith("_libc__") && field.IsStatic)
                {
                    // Substring(7) drops the seven characters of "_libc__", e.g.
                    // _libc__pthread_mutex_lock becomes pthread_mutex_lock.
                    var n = field.Name.Substring(7);
                    // A digit-and-underscore prefix marks a second binding: _libc__1_bind becomes
                    // 1_bind, then bind. Both bind fields end up with the same function pointer
                    // under different delegate types.
                    if (n.StartsWith("1_")
                        || n.StartsWith("2_")
                        || n.StartsWith("3_"))
                    {
                        n = n.Substring(2);
                    }

                    var methodHandle = dlsym(libHandle, n);

                    // A missing symbol is only logged, and the loop moves on to the next field, so
                    // initialization still succeeds with that field left null.
                    if (methodHandle == IntPtr.Zero || methodHandle == new IntPtr(-1))
                    {
                        Console.WriteLine("* DEBUG: {0}: Can't found function: {1}", "LinLibcApi", n);
                        continue;
                    }

                    Delegate method;
                    try
                    {
                        // The delegate type's attributes (calling convention, SetLastError) decide
                        // how each later call is marshaled; a type this method rejects throws and
                        // lands in the catch below.
                        method = Marshal.GetDelegateForFunctionPointer(methodHandle, field.FieldType);
                    }
                    catch
                    {
                        // Logs the class and field name to the console, and leaves the field null
                        // as above.
                        Console.WriteLine("重要提示：{0}加载函数失败，函数名：{1}", nameof(LibcApi), field.Name);
                        continue;
                    }

                    // The target is null because every matched field is static.
                    field.SetValue(null, method);
                }
            }
        }

        #region socket

        /// <summary>
        /// int socket(int domain, int type, int protocol);
        /// </summary>
        public static int Socket(int af, int type, int protocol) => _libc__socket(af, type, protocol);

        /// <summary>
        /// int connect(int sockfd, const struct sockaddr *addr, socklen_t addrlen);
        /// </summary>
        public static int Connect(int socket, byte[] addr, uint addrlen) => _libc__connect(socket, addr, addrlen);
        /// <summary>
        /// addrlen is passed through unchanged, so callers give the size of the struct behind addr,
        /// e.g. SockAddrIn.SizeOf(), which is 16.
        /// </summary>
        public static int Connect(int socket, PlatformInfo.SockAddrIn* addr, uint addrlen) => _libc__1_connect(socket, addr, addrlen);

        /// <summary>
        /// int bind(int sockfd, const struct sockaddr *addr, socklen_t addrlen);
        /// </summary>
        public static int Bind(int socket, byte[] addr, uint addrlen) => _libc__bind(socket, addr, addrlen);

        /// <summary>
        /// int bind(int sockfd, const struct sockaddr *addr, socklen_t addrlen);
        /// </summary>
        public static int Bind(int socket, PlatformInfo.SockAddrIn* addr, uint addrlen) => _libc__1_bind(socket, addr, addrlen);

        /// <summary>
        /// int listen(int sockfd, int backlog);
        /// </summary>
        public static int Listen(int socket, int backlog) => _libc__listen(socket, backlog);

        /// <summary>
        /// int accept(int sockfd, struct sockaddr *addr, socklen_t *addrlen);
        /// </summary>
        public static int Accept(int socket, void* addr, int* addrlen)
            => _libc__accept(socket, addr, addrlen);

        /// <summary>
        /// int accept(int sockfd, struct sockaddr *addr, socklen_t *addrlen);
        /// </summary>
        public static int Accept(int socket, PlatformInfo.SockAddrIn* addr, int* addrlen)
            => _libc__1_accept(socket, addr, addrlen);

        /// <summary>
        /// int getsockopt(int sockfd, int level, int optname, void *optval, socklen_t *optlen);
        /// </summary>
        public static int GetSockOpt(int socket, int level, int name, void* value, int* option_len)
            => _libc__getsockopt(socket, level, name, value, option_len);

        /// <summary>
        /// int setsockopt(int sockfd, int level, int optname, const void *optval, socklen_t optlen);
        /// </summary>
        public static int SetSockOpt(int socket, int level, int name, void* value, int option_len)
            => _libc__setsockopt(socket, level, name, value, option_len);

        /// <summary>
        /// int getpeername(int sockfd, struct sockaddr *addr, socklen_t *addrlen);
        /// </summary>
        public static IPEndPoint GetPeerAddress(int socket)
        {
            // The struct starts zeroed. length is an in/out value: it goes in as the buffer size
            // of 16 and getpeername may write back a smaller one.
            PlatformInfo.SockAddrIn sockaddr = default;
            var length = sockaddr.SizeOf();

            // The int* for length matches GetPeerNameFn's signature. The return value of the call
            // isn't examined.
            _libc__1_getpeername(socket, &sockaddr, &length);

            // The raw sin_addr value goes to IPEndPoint's long constructor unchanged, which keeps
            // the address in the byte order it has in memory; GetPort converts sin_port back
            // through Ipv4Parser.
            return new IPEndPoint((long)sockaddr.GetAddress(), sockaddr.GetPort());
        }

        /// <summary>
        /// int getsockname(int sockfd, struct sockaddr *addr, socklen_t *addrlen);
        /// </summary>
        public static IPEndPoint GetLocalAddress(int socket)
        {
            // Same steps as GetPeerAddress, but against getsockname, giving the local end of the
            // socket.
            PlatformInfo.SockAddrIn sockaddr = default;
            var length = sockaddr.SizeOf();

            _libc__1_getsockname(socket, &sockaddr, &length);

            return new IPEndPoint((long)sockaddr.GetAddress(), sockaddr.GetPort());
        }

        /// <summary>
        /// ssize_t recv(int sockfd, void *buf, size_t len, int flags);
        /// </summary>
        public static int Recv(int socket, byte* buf, int length, int flags) => _libc__recv(socket, buf, length, flags);

        /// <summary>
        /// ssize_t recv(int sockfd, void *buf, size_t len, int flags);
        /// </summary>
        public static int Recv(int socket, byte[] buf, int length, int flags)
        {
            // fixed pins buf so the garbage collector can't move it while recv writes into it; a
            // null or empty array pins as a null pointer.
            fixed (byte* p = buf)
            {
                // Gives recv's byte count, 0 when the peer has shut down its side, or -1 with
                // errno saved, since RecvPtrFn has SetLastError = true. The int length widens to
                // the delegate's nint.
                return _libc__recv(socket, p, length, flags);
            }
        }

        /// <summary>
        /// ssize_t recv(int sockfd, void *buf, size_t len, int flags);
        /// </summary>
        public static int Recv(int socket, byte[] buf, int start, int length, int flags)
        {
            // start offsets the pinned pointer, so received bytes land from buf[start] onward;
            // e.g. start 10 and length 100 fill buf[10] through buf[109] at most.
            fixed (byte* p = buf)
            {
                return _libc__recv(socket, p + start, length, flags);
            }
        }

        /// <summary>
        /// ssize_t send(int sockfd, const void *buf, size_t len, int flags);
        /// </summary>
        public static int Send(int socket, byte* msg, int length, int flags) => _libc__send(socket, msg, length, flags);

        /// <summary>
        /// ssize_t send(int sockfd, const void *buf, size_t len, int flags);
        /// </summary>
        public static int Send(int socket, byte[] msg, int start, int length, int flags)
        {
            // Sends msg[start] through msg[start + length - 1]. The result is the count send
            // accepted, which can be less than length, or -1 with errno saved.
            fixed (byte* p = msg)
            {
                return _libc__send(socket, p + start, length, flags);
            }
        }

        /// <summary>
        /// int shutdown(int sockfd, int how);
        /// </summary>
        public static int Shutdown(int socket, int how) => _libc__shutdown(socket, how);
        #endregion

        #region file system

        /// <summary>
        /// int close(int fd);
        /// </summary>
        public static int Close(int fd) => _libc__close(fd);

        /// <summary>
        /// int fcntl(int fd, int cmd, ... /* arg */ );
        /// </summary>
        public static int Fcntl(int socket, int command, long flags) => _libc__fcntl(socket, command, flags);
        /// <summary>
        /// Updates the descriptor's status flags with a read-modify-write; the result is the second
        /// fcntl call's return value.
        /// </summary>
        public static int SetNonBlocking(int socket, bool value)
        {
            // F_GETFL with a zero argument reads the current flags, so every other bit is kept
            // through the update.
            var status = _libc__fcntl(socket, (int)FcntlCommand.F_GETFL, 0);
            if (value)
            {
                // Sets bit 2048 on top of the existing flags, e.g. 2 | 2048 = 2050.
                return _libc__fcntl(socket, (int)FcntlCommand.F_SETFL, status | 2048);
            }
            else
            {
                // Clears only bit 2048, e.g. 2050 & ~2048 = 2.
                return _libc__fcntl(socket, (int)FcntlCommand.F_SETFL, status & ~2048);
            }
        }

        /// <summary>
        /// ssize_t read(int fd, void *buf, size_t count);
        /// </summary>
        public static int Read(int fd, byte* bytes, int length) => (int)_libc__read(fd, bytes, length);

        /// <summary>
        /// ssize_t read(int fd, void *buf, size_t count);
        /// </summary>
        public static int Read(int fd, byte[] bytes, int length)
        {
            // The array is pinned for the duration of the call; read's nint result (bytes read, 0
            // at end of file, or -1) is narrowed to int.
            fixed (byte* b = bytes)
            {
                return (int)_libc__read(fd, b, length);
            }
        }

        /// <summary>
        /// ssize_t read(int fd, void *buf, size_t count);
        /// </summary>
        public static int Read(int fd, byte[] bytes, int start, int length)
        {
            // Reads into bytes starting at index start, through the offset pinned pointer.
            fixed (byte* p = bytes)
            {
                return (int)_libc__read(fd, p + start, length);
            }
        }
        /// <summary>
        ///  read(int fd, void *buf, size_t count);
        /// </summary>
        public static int Read(int fd, byte[] bytes) => Read(fd, bytes, bytes.Length);

        /// <summary>
        /// ssize_t write(int fd, const void *buf, size_t count);
        /// </summary>
        public static int Write(int fd, byte* bytes, int length) => (int)_libc__write(fd, bytes, length);

        /// <summary>
        /// ssize_t write(int fd, const void *buf, size_t count);
        /// </summary>
        public static int Write(int fd, byte[] bytes, int length)
        {
            // Writes the first length bytes of the pinned array; write may accept fewer than
            // length.
            fixed (byte* p = bytes)
            {
                return (int)_libc__write(fd, p, length);
            }
        }

        /// <summary>
        /// ssize_t write(int fd, const void *buf, size_t count);
        /// </summary>
        public static int Write(int fd, byte[] bytes, int start, int length)
        {
            // Writes length bytes starting at bytes[start].
            fixed (byte* p = bytes)
            {
                return (int)_libc__write(fd, p + start, length);
            }
        }

        /// <summary>
        ///  write(int fd, const void *buf, size_t count);
        /// </summary>
        public static int Write(int fd, byte[] bytes) => Write(fd, bytes, bytes.Length);

        #endregion

        #region pthread

        #region mutex

        /// <summary>
        /// int pthread_mutex_init(pthread_mutex_t *mutex, const pthread_mutexattr_t *attr);
        /// </summary>
        public static int MutexInit(nint mutex) => _libc__pthread_mutex_init(mutex, IntPtr.Zero);

        /// <summary>
        /// int pthread_mutex_lock(pthread_mutex_t *mutex);
        /// </summary>
        public static int MutexLock(nint mutex) => _libc__pthread_mutex_lock(mutex);

        /// <summary>
        /// int pthread_mutex_unlock(pthread_mutex_t *mutex);
        /// </summary>
        public static int MutexUnlock(nint mutex) => _libc__pthread_mutex_unlock(mutex);

        /// <summary>
        /// int pthread_mutex_destroy(pthread_mutex_t *mutex);
        /// </summary>
        public static int MutexDestroy(nint mutex) => _libc__pthread_mutex_destroy(mutex);
        #endregion

        #region condition

        /// <summary>
        /// int pthread_cond_init(pthread_cond_t *cond, const pthread_condattr_t *attr);
        /// </summary>
        public static int CondInit(nint cond) => _libc__pthread_cond_init(cond, IntPtr.Zero);

        /// <summary>
        /// int pthread_cond_wait(pthread_cond_t *cond, pthread_mutex_t *mutex);
        /// </summary>
        public static int CondWait(nint cond, nint mutex) => _libc__pthread_cond_wait(cond, mutex);

        /// <summary>
        /// int pthread_cond_signal(pthread_cond_t *cond);
        /// </summary>
        public static int CondSignal(nint cond) => _libc__pthread_cond_signal(cond);

        /// <summary>
        /// int pthread_cond_broadcast(pthread_cond_t *cond);
        /// </summary>
        public static int CondBroadcast(nint cond) => _libc__pthread_cond_broadcast(cond);

        /// <summary>
        /// int pthread_cond_destroy(pthread_cond_t *cond);
        /// </summary>
        public static int CondDestroy(nint cond) => _libc__pthread_cond_destroy(cond);

        /// <summary>
        /// int pthread_cond_timedwait(pthread_cond_t *cond, pthread_mutex_t *mutex, const struct timespec *abstime);
        /// </summary>
        public static int CondTimedWait(nint cond, nint mutex, int milliseconds)
        {
            // TimeVal's two word-sized fields receive gettimeofday's seconds and microseconds.
            TimeVal time;

            // The timezone argument is null, so only the current time is written.
            _libc__gettimeofday(&time, null);

            // Current time plus the timeout, in milliseconds: 100 s and 250000 µs with
            // milliseconds 1500 gives 100000 + 250 + 1500 = 101750.
            var msec = (long)time.Seconds * 1000 + (long)time.Microseconds / 1000 + milliseconds;

            // Splits that total back into whole seconds and a millisecond remainder: 101750 gives
            // sec = 101, rest = 750.
            var sec = msec / 1000;
            var rest = (int)(msec - sec * 1000);

            // The timespec is an absolute deadline rather than a relative wait, because
            // pthread_cond_timedwait compares it against the clock.
            TimeSpec spec;
            spec.Seconds = (IntPtr)sec;
            // rest is below 1000, so rest * 1000 * 1000 is at most 999,000,000 and fits in int;
            // 750 becomes 750,000,000 ns.
            spec.Nanoseconds = (IntPtr)(rest * 1000 * 1000);
            // pthread functions report errors, including a timeout, as their return value rather
            // than through errno, and that value is returned unchanged.
            return _libc__pthread_cond_timedwait(cond, mutex, &spec);
        }
        #endregion
        #endregion

        #region poll
        /// <summary>
        /// An int and two short-sized enums, 8 bytes in sequence, matching struct pollfd. poll
        /// writes ReturnedEvents for each entry.
        /// </summary>
        public struct PollFd
        {
            public int Fd;
            public PollEvents Events;
            public PollEvents ReturnedEvents;
        }

        /// <summary>
        /// int poll(struct pollfd *fds, nfds_t nfds, int timeout);
        /// </summary>
        public static int Poll(PollFd[] fds, int nfds, int timeout) => _libc__poll(fds, nfds, timeout);
        #endregion

        #region epoll

        /// <summary>
        /// A union: every member sits at offset 0 and the size is fixed at 8 bytes, like
        /// epoll_data_t. Pack = 1 gives it 1-byte alignment, so it can sit at offset 4 of
        /// EpollEvent. On a little-endian process Fd and IntValue read the low 4 bytes of
        /// ULongValue.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
        internal struct EpollData
        {
            [FieldOffset(0)]
            public nint PointerValue;
            [FieldOffset(0)]
            public int IntValue;
            [FieldOffset(0)]
            public int Fd;
            [FieldOffset(0)]
            public uint UIntValue;
            [FieldOffset(0)]
            public ulong ULongValue;
            [FieldOffset(0)]
            public long LongValue;
        }

        /// <summary>
        /// int epoll_create(int size);
        /// </summary>
        public static int EpollCreate(int size) => _libc__epoll_create(size);

        /// <summary>
        /// int epoll_ctl(int epfd, int op, int fd, struct epoll_event *event);
        /// </summary>
        public static int EpollControl(int epfd, EpollOp action, int socket, EpollEvent* ev)
        {
            // On x86 and x64 the caller's layout already matches the native one. A null ev is
            // passed on as well, since there is nothing to convert.
            if (PackedEpollEvent || ev == null)
            {
                return _libc__epoll_ctl(epfd, action, socket, ev);
            }
            // Copies into a 16-byte stack struct with the data at offset 8. A stack copy is enough
            // because epoll_ctl copies the event during the call.
            AlignedEpollEvent aligned = new AlignedEpollEvent { Events = (*ev).Events, Data = (*ev).Data };
            // The cast only satisfies the delegate's parameter type; the memory behind it has the
            // aligned layout.
            return _libc__epoll_ctl(epfd, action, socket, (EpollEvent*)&aligned);
        }

        /// <summary>
        /// int epoll_wait(int epfd, struct epoll_event *events, int maxevents, int timeout);
        /// </summary>
        public static int EpollWait(int epfd, EpollEvent* events, int maxevents, int timeout)
        {
            // Packed platforms let the kernel fill the caller's array directly.
            if (PackedEpollEvent)
            {
                return _libc__epoll_wait(epfd, events, maxevents, timeout);
            }
            // The caller's array of packed entries takes three quarters as many aligned ones. They
            // are moved down into the packed form in order; each write ends before the next read.
            AlignedEpollEvent* aligned = (AlignedEpollEvent*)events;
            // EpollEvent is 12 bytes and AlignedEpollEvent 16, so maxevents 8 (96 bytes) allows 96
            // / 16 = 6 aligned entries. Integer division rounds down: 5 entries (60 bytes) allow
            // 3.
            int count = _libc__epoll_wait(epfd, events, maxevents * sizeof(EpollEvent) / sizeof(AlignedEpollEvent), timeout);
            for (int i = 0; i < count; i++)
            {
                // The entry is copied out before writing because the write can overlap it: for i =
                // 1 the read covers bytes 16 to 31 and the write bytes 12 to 23.
                AlignedEpollEvent item = aligned[i];
                events[i].Events = item.Events;
                events[i].Data = item.Data;
            }
            return count;
        }
        #endregion

        /// <summary>
        /// The saved last-error value is cast unchanged to ResultCode. It reflects only calls made
        /// through delegates declared with SetLastError = true.
        /// </summary>
        public static ResultCode GetLastError() => (ResultCode)Marshal.GetLastWin32Error();

        /// <summary>
        /// Sets socket option 1 at level 6 to a 4-byte int, 1 when value is true and 0 otherwise;
        /// the result is setsockopt's return value.
        /// </summary>
        public static int SetNoDelay(int s, bool value)
        {
            int state = 0;
            if (value) state = 1;

            return _libc__setsockopt(s, 0x0006, 1, &state, 4);
        }

        /// <summary>
        /// Two 4-byte ints with no padding, 8 bytes in all, the layout of struct linger; Enabled
        /// comes first, as in that struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct LingerOption
        {
            public int Enabled;
            public int Seconds;
        }

        /// <summary>
        /// With enable true and time 5 it passes Enabled = 1, Seconds = 5; with enable false the
        /// seconds are passed but Enabled is 0.
        /// </summary>
        public static int SetLinger(int s, bool enable, int time)
        {
            var lin = new LingerOption()
            {
                Seconds = time,
                Enabled = enable ? 1 : 0
            };

            // Marshal.SizeOf(lin) gives 8 here, and errno is saved because SetSockOptFn has
            // SetLastError = true.
            return _libc__setsockopt(s, SOL_SOCKET, SO_LINGER, &lin, Marshal.SizeOf(lin));
        }

        #region structures

        /// <summary>
        /// Room for a pthread_mutex_t. The size follows the process word size: 4 × 8 + 8 = 40 bytes
        /// in a 64-bit process and 4 × 4 + 8 = 24 in a 32-bit one. The fields are never read.
        /// </summary>
        internal struct MutexBuffer
        {
            private readonly nint _part1;
            private readonly nint _part2;
            private readonly nint _part3;
            private readonly nint _part4;
            private readonly long _tail;

            /// <summary>
            /// The byte size of this struct, for a block whose address is then given to the nint
            /// mutex parameters of the wrappers above.
            /// </summary>
            public static int SizeOf() => sizeof(MutexBuffer);
        }

        /// <summary>
        /// Room for a pthread_cond_t: 6 × 8 = 48 bytes, independent of process bitness.
        /// </summary>
        internal struct CondBuffer
        {
            private fixed long _buffer[6];

            /// <summary>
            /// The byte size, 48, for a block whose address is then given to the nint cond
            /// parameters of the condition wrappers.
            /// </summary>
            public static int SizeOf() => sizeof(CondBuffer);
        }

        /// <summary>
        /// Values passed as epoll_ctl's op argument by EpollControl.
        /// </summary>
        internal enum EpollOp : int
        {
            Add = 1,
            Delete = 2,
            Modify = 3,
        }

        /// <summary>
        /// Word-sized fields, so the struct is 16 bytes in a 64-bit process and 8 in a 32-bit one,
        /// like struct timeval.
        /// </summary>
        internal struct TimeVal
        {
            public nint Seconds;
            public nint Microseconds;
        }

        /// <summary>
        /// Word-sized seconds and nanoseconds, the absolute deadline that CondTimedWait builds.
        /// </summary>
        internal struct TimeSpec
        {
            public nint Seconds;
            public nint Nanoseconds;
        }

        /// <summary>
        /// Only F_GETFL and F_SETFL are used in this class; the enum is public, so callers of Fcntl
        /// can pass the others.
        /// </summary>
        public enum FcntlCommand : int
        {
            F_DUPFD = 0,
            F_GETFD = 1,
            F_SETFD = 2,
            F_GETFL = 3,
            F_SETFL = 4,
            F_GETLK64 = 12,
            F_SETLK64 = 13,
            F_SETLKW64 = 14,
            F_SETOWN = 8,
            F_GETOWN = 9,
            F_SETSIG = 10,
            F_GETSIG = 11,
            F_NOCACHE = 48,
            F_SETLEASE = 1024,
            F_GETLEASE = 1025,
            F_NOTIFY = 1026,
        }

        /// <summary>
        /// Backed by short so each events field in PollFd is 2 bytes, keeping the struct at 8.
        /// </summary>
        [Flags]
        internal enum PollEvents : short
        {
            In = 1,
            Priority = 2,
            Out = 4,
            Error = 8,
            Hangup = 16,
            Invalid = 32,
            ReadNormal = 64,
            ReadBand = 128,
            WriteNormal = 256,
            WriteBand = 512,
        }

        /// <summary>
        /// Data starts at offset 4, right after the 4-byte Events, with no alignment gap: struct
        /// epoll_event as x86 and x86-64 pack it, which epoll_wait fills there directly. Other
        /// architectures align the data to 8 bytes (AlignedEpollEvent), and EpollControl and
        /// EpollWait convert between the two.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct EpollEvent
        {
            [FieldOffset(0)]
            public EpollEvents Events;
            [FieldOffset(4)]
            public EpollData Data;
        }

        /// <summary>
        /// struct epoll_event where it is not packed, as on aarch64: 16 bytes, data at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        internal struct AlignedEpollEvent
        {
            [FieldOffset(0)]
            public EpollEvents Events;
            [FieldOffset(8)]
            public EpollData Data;
        }

        /// <summary>
        /// Set by its field initializer before the static constructor body runs. It is true on x86
        /// and x64 only, and selects the direct calls in EpollControl and EpollWait.
        /// </summary>
        static readonly bool PackedEpollEvent = RuntimeInformation.ProcessArchitecture == Architecture.X64
            || RuntimeInformation.ProcessArchitecture == Architecture.X86;

        /// <summary>
        /// Backed by uint because EdgeTriggered is 2^31 (bit 31) and would not fit a positive int;
        /// OneShot is bit 30.
        /// </summary>
        [Flags]
        internal enum EpollEvents : uint
        {
            In = 1u,
            Priority = 2u,
            Out = 4u,
            ReadNormal = 64u,
            ReadBand = 128u,
            WriteNormal = 256u,
            WriteBand = 512u,
            Message = 1024u,
            Error = 8u,
            Hangup = 16u,
            ReadHangup = 8192u,
            OneShot = 1073741824u,
            EdgeTriggered = 2147483648u,
        }

        #endregion

        #region delegates

        /// <summary>
        /// Cdecl is used for libc entry points. SuppressUnmanagedCodeSecurity skips the per-call
        /// security stack walk. GetLastError reads the errno that the runtime saves only for
        /// delegates with SetLastError = true, so each call whose errno is read has it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int SocketFn(int domain, int type, int protocol);

        /// <summary>
        /// The byte array is marshaled as a pointer to its contents, so it holds a complete
        /// sockaddr and addrlen gives its length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int ConnectBytesFn(int socket, byte[] addr, uint addrlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int ConnectSockAddrFn(int socket, PlatformInfo.SockAddrIn* addr, uint addrlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int BindBytesFn(int socket, byte[] addr, uint addrlen);

        /// <summary>
        /// SetLastError = true, so GetLastError reports bind's errno after this overload.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int BindSockAddrFn(int socket, PlatformInfo.SockAddrIn* addr, uint addrlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int ListenFn(int socket, int backlog);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int AcceptFn(int socket, void* addr, int* addrlen);

        /// <summary>
        /// SetLastError = true, so a failed accept through the SockAddrIn overload leaves its errno
        /// for GetLastError.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int AcceptSockAddrFn(int socket, PlatformInfo.SockAddrIn* addr, int* addrlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int GetSockOptFn(int socket, int level, int name, void* value, int* optionLength);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int SetSockOptFn(int socket, int level, int name, void* value, int optionLength);

        /// <summary>
        /// writev's shape: vectors points to count iovec entries, and the result is the total bytes
        /// written.
        /// </summary>
        internal delegate int WriteRawFn(int fd, void* vectors, int count);

        internal delegate int GetPeerNameFn(int socket, PlatformInfo.SockAddrIn* addr, int* addrlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int GetSockNameFn(int socket, PlatformInfo.SockAddrIn* addr, int* addrlen);

        /// <summary>
        /// length is nint to match size_t's width; the int lengths from Recv widen to it
        /// implicitly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int RecvPtrFn(int socket, byte* buffer, nint length, int flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int SendPtrFn(int socket, byte* buffer, nint length, int flags);

        /// <summary>
        /// offset is passed by reference: sendfile starts reading the input at it and writes back
        /// the position after the last byte sent.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        internal delegate int SendFileFn(int outFd, int inFd, ref long offset, nint count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int ShutdownFn(int socket, int how);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CloseFn(int fd);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        internal delegate int IoCtlFn(int fd, int request, void* argument);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int FcntlFn(int fd, int command, long argument);

        internal delegate int OpenFn(string path, int flags, int mode);

        /// <summary>
        /// Returns nint to match ssize_t; the Read wrappers narrow it to int.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate nint ReadFn(int fd, void* buffer, nint count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate nint WriteFn(int fd, void* buffer, nint count);

        /// <summary>
        /// fds receives the two connected descriptors, so the array needs at least two elements.
        /// </summary>
        internal delegate int SocketPairFn(int domain, int type, int protocol, [MarshalAs(UnmanagedType.LPArray)] int[] fds);

        internal delegate int GetTimeOfDayFn(TimeVal* time, void* zone);

        internal delegate int UnameFn(nint buffer);

        internal delegate int ForkFn();

        internal delegate int Dup2Fn(int oldFd, int newFd);

        internal delegate int KillFn(int pid, int signal);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int MutexInitFn(nint mutex, nint attributes);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int MutexLockFn(nint mutex);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int MutexUnlockFn(nint mutex);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int MutexDestroyFn(nint mutex);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CondInitFn(nint cond, nint attributes);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CondWaitFn(nint cond, nint mutex);

        /// <summary>
        /// The TimeSpec pointer refers to a stack value that CondTimedWait keeps alive for the
        /// whole call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CondTimedWaitFn(nint cond, nint mutex, TimeSpec* time);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CondSignalFn(nint cond);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int CondBroadcastFn(nint cond);

        private delegate int CondDestroyFn(nint cond);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int PollFn([MarshalAs(UnmanagedType.LPArray)] PollFd[] fds, int nfds, int timeout);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = false)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int EpollCreateFn(int size);

        /// <summary>
        /// SetLastError = true, so GetLastError gives epoll_ctl's errno after EpollControl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private delegate int EpollCtlFn(int epfd, EpollOp action, int socket, EpollEvent* ev);

        /// <summary>
        /// SetLastError = true; EpollWait calls it with the caller's buffer in both layouts, and it
        /// is internal so code outside this class can call it directly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        internal delegate int EpollWaitFn(int epfd, EpollEvent* events, int maxEvents, int timeout);

        #endregion
    }
}
