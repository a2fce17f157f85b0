/*
 * Runs TCP listeners and per-connection I/O on Windows completion-port callbacks, with optional
 * TLS through OpenSSL memory BIOs. Listen and ListenSecure create a listening socket, store the
 * callback in a numbered slot of callbacks, and post acceptConcurrency AcceptEx calls. Every
 * completion enters OnIoCompleted, which dispatches on the structure's Operation field to accept
 * handling, receive, send or transmit completion, or socket reuse. Waiters of ReadSocket,
 * WriteSocket and PostSend are TaskCompletionSources kept in OperationRegistry under the
 * structure's OperationId, and they finish with a byte count or -1. Secure connections first run
 * HandshakeAsync, and SecureSocketStream then moves ciphertext between the socket and OpenSSL.
 */
using System;
using System.Net.Sockets;
using Transport;
using App.Ssl.Interop;
using NativePlatform;

namespace Connections {
    public static partial class IocpEngine {
        /// <summary>
        /// 绑定证书信息
        /// </summary>
        public static void BindCertificate(string catalog, string subcatalog, string[] certs) {
            // A null or empty list becomes a single "*" entry, so CreateServerContext always
            // receives at least one name.
            if (certs == null || certs.Length < 1)
                certs = new string[] { "*" };
            OpenSslNative.CreateServerContext(catalog, subcatalog, "", certs, null);
        }

        /// <summary>
        /// 开启tcp监听
        /// </summary>
        /// <param name="address">ip地址，格式如：0.0.0.0或者****:0</param>
        /// <param name="port">绑定的端口</param>
        /// <param name="callback">回调，接受来自客户端的连接</param>
        public static void Listen(string address, ushort port, Action<ITransport> callback) {
            // Plain listener: each accepted socket goes to the callback as a StreamConnection,
            // with no handshake.
            ListenCore(address, port, false, callback);
        }

        /// <summary>
        /// 开启安全tcp监听
        /// </summary>
        /// <param name="address">ip地址，格式如：0.0.0.0或者****:0</param>
        /// <param name="port">绑定的端口</param>
        /// <param name="callback">回调，接受来自客户端的连接</param>
        public static void ListenSecure(string address, ushort port, Action<ITransport> callback) {
            // Secure listener: each accepted connection must finish HandshakeAsync before the
            // callback sees it, wrapped in SecureSocketStream. A handshake that returns null never
            // reaches the callback.
            ListenCore(address, port, true, callback);
        }

        /// <summary>
        /// 反初始化系统网络，释放资源
        /// </summary>
        public static void Shutdown() {
            // Set first, so that AcceptClient releases its structure instead of posting,
            // ContinueAccept stops adding accepts, and PostReceive picks Close over Reuse while
            // the listeners are closing.
            isShuttingDown = true;
            // Only listening sockets are shut down here. Accepted connections end through their
            // own completions, which now see isShuttingDown.
            foreach (System.IntPtr socket in listenSockets) {
                WinSock.Shutdown(socket, WinSock.ShutdownHow.Both);
                WinSock.Close(socket);
            }
        }

        /// <summary>
        /// The order matters. The socket is bound to the completion callback before Listen and
        /// before any AcceptEx is posted, so the first accept completion already reaches
        /// OnIoCompleted.
        /// </summary>
        private static unsafe void ListenCore(string address, ushort port, bool secure, Action<ITransport> callback) {
            // PostAccept creates accepted sockets with the same arguments, so AcceptEx gets a
            // matching family and type.
            System.IntPtr socket = WinSock.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP, System.IntPtr.Zero, 0u, 1u);
            WinSock.Bind(socket, address, port);
            bool option = true;
            // Sets the no-delay option on the listening socket. The final 1 is the size in bytes
            // of the bool passed by pointer.
            WinSock.SetSocketOption(socket, SocketOptionLevel.Tcp, SocketOptionName.NoDelay, (void*)(&option), 1);
            NativeIo.BindCompletionCallback(socket, completionCallback, System.UIntPtr.Zero);
            // Asks the stack for a backlog of 5000 pending connections.
            WinSock.Listen(socket, 5000);
            // Recorded so that Shutdown can close it later.
            listenSockets.Add(socket);
            // The listener state lives in unmanaged memory so that each connection's OverlappedEx
            // can hold a plain pointer to it.
            NativeIo.ListenerState* listener = (NativeIo.ListenerState*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(NativeIo.ListenerState));
            (*listener).AcceptCount = 0;
            (*listener).Socket = socket;
            (*listener).Secure = secure;
            // Slot 0 is never handed out because nextCallbackSlot starts at 1. The first listener
            // gets slot 1 and the second gets slot 2.
            callbacks[nextCallbackSlot] = callback;
            (*listener).CallbackIndex = nextCallbackSlot;
            nextCallbackSlot++;
            // Posts acceptConcurrency accepts at once. On a 4-processor machine that is 4*2+1 = 9
            // outstanding AcceptEx calls.
            PostAccept(listener, acceptConcurrency);
        }

        /// <summary>
        /// Next free index into callbacks; it starts at 1.
        /// </summary>
        static int nextCallbackSlot = 1;

        /// <summary>
        /// Listener callbacks indexed by ListenerState.CallbackIndex, so unmanaged listener state
        /// refers to a managed delegate only by number.
        /// </summary>
        static readonly Action<ITransport>[] callbacks = new Action<ITransport>[1024];
        /// <summary>
        /// Target number of outstanding accepts per listener. PostReceive compares AcceptCount with
        /// it to choose between reusing a socket and closing it.
        /// </summary>
        static readonly int acceptConcurrency = System.Environment.ProcessorCount * 2 + 1;

        /// <summary>
        /// 是否正在退出，不在接受或者发送数据
        /// </summary>
        private static bool isShuttingDown = false;

        /// <summary>
        /// 已经分配的缓冲区
        /// </summary>
        static System.Collections.Concurrent.ConcurrentQueue<byte[]> handshakeBuffers = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();

        /// <summary>
        /// 初始化SSL对象加锁
        /// </summary>
        static readonly object sslLock = new object();
        /// <summary>
        /// Handles of the listening sockets, kept so that Shutdown can close them.
        /// </summary>
        static readonly System.Collections.Generic.List<System.IntPtr> listenSockets = new System.Collections.Generic.List<System.IntPtr>();

        /// <summary>
        /// Held in a static field so the delegate handed to native code through
        /// BindCompletionCallback stays reachable while completions can still arrive.
        /// </summary>
        private static readonly NativeIo.CompletionCallback completionCallback = new NativeIo.CompletionCallback(OnIoCompleted);

        /// <summary>新建好的SSL对象</summary>
        /// <param name="socket">TCP套接字句柄</param>
        /// <returns>Ssl的BIO对，失败返回null</returns>
        private static async System.Threading.Tasks.Task<NativeSlot> HandshakeAsync(System.IntPtr socket) {
            // 读取远程请求
            byte[] buffer = null;
            // The parameter is the connection's OverlappedEx context as ContinueAccept passes it,
            // not a bare handle. ReadSocket, WriteSocket and PostReceive below all take it that
            // way.
            System.IntPtr ssl = OpenSslNative.NewSsl();
            // With no SSL object, the connection goes to PostReceive, which disconnects it, and
            // null tells ContinueAccept not to call the listener callback.
            if (System.IntPtr.Zero == ssl) {
                PostReceive(socket);
                System.Console.WriteLine("*** 在Ssl握手函数中，无法创建默认ssl对象，可能是没有绑定任何证书造成的");
                return null;
            }
            System.IntPtr readBio = System.IntPtr.Zero;
            System.IntPtr writeBio = System.IntPtr.Zero;
            // readBio receives ciphertext copied from the socket, and writeBio collects the
            // records OpenSSL wants sent. OpenSSL never touches the socket itself.
            readBio = OpenSslNative.NewBio(OpenSslNative.MemoryBioMethod());
            writeBio = OpenSslNative.NewBio(OpenSslNative.MemoryBioMethod());
            // With -1 as the empty-BIO return value, an empty read counts as retryable instead of
            // end of input, so DoHandshake can pause until more bytes arrive.
            OpenSslNative.SetMemEofReturn(readBio, -1);
            OpenSslNative.SetMemEofReturn(writeBio, -1);
            OpenSslNative.SetBio(ssl, readBio, writeBio);
            // Puts the SSL object on the server side, so it waits for the client to speak first.
            OpenSslNative.SetAcceptState(ssl);
            bool finished = false;
            // One pooled 4096-byte buffer carries both incoming and outgoing handshake bytes, in
            // turn.
            buffer = RentBuffer();
            // Each round reads once from the socket, feeds the bytes to OpenSSL, advances the
            // handshake and sends whatever it produced. Rounds repeat until DoHandshake returns 1.
            do {
                System.Threading.Tasks.TaskCompletionSource<int> completion = new System.Threading.Tasks.TaskCompletionSource<int>();
                ReadSocket(socket, buffer, 0, buffer.Length, completion);
                // Completed by OnReceiveCompleted, OnIoFailed or ReadSocket itself, with the byte
                // count or -1.
                int received = await completion.Task;
                // A closed peer or a failed read ends the handshake with null, and the buffer goes
                // back to the pool.
                if (received <= 0) {
                    OpenSslNative.DisposeSsl(ssl);
                    ReturnBuffer(buffer); return null;
                }
                GetRecordLength(buffer);
                // Copies all received bytes into the read BIO. A result of zero or less stops the
                // handshake and disconnects through PostReceive.
                int written = OpenSslNative.WriteBytes(readBio, buffer, received); if (written <= 0) {
                    System.Console.WriteLine("将远程数据写入BIO失败，ErroNo={0}", OpenSslNative.GetSslError(ssl, written));
                    OpenSslNative.DisposeSsl(ssl);
                    PostReceive(socket);
                    ReturnBuffer(buffer); return null;
                }
                OpenSslNative.SslErrorCode error = OpenSslNative.SslErrorCode.None;
                // 保证同一ssl对象的不会发起多个任务操作
                lock (sslLock) {
                    // DoHandshake returns 1 when the handshake is complete. Any other value
                    // becomes an error code, and only SslError and Syscall below end the attempt;
                    // other codes lead to another round.
                    int result = OpenSslNative.DoHandshake(ssl);
                    finished = 1 == result; if (finished) error = OpenSslNative.SslErrorCode.None;
                    else error = OpenSslNative.GetSslError(ssl, result);
                }
                if (OpenSslNative.SslErrorCode.SslError == error || OpenSslNative.SslErrorCode.Syscall == error) {
                    System.Console.WriteLine("握手失败，一般是客户端发送了非法的SSL握手封包造成的。SSL Errno:{0}, 将断开连接。", OpenSslNative.DescribeSslError(error));
                    OpenSslNative.DisposeSsl(ssl);
                    PostReceive(socket);
                    ReturnBuffer(buffer); return null;
                }
                // Output is checked after every step, including the one that returned 1, because
                // that same call can produce the server's last handshake records.
                int pending = OpenSslNative.PendingBytes(writeBio);
                if (pending > 0) {
                    // Reads at most 4096 bytes of the pending output. Anything beyond that stays
                    // in writeBio, where a later round or SecureSocketStream.WriteAsync, which
                    // flushes writeBio first, sends it.
                    int read = OpenSslNative.ReadBytes(writeBio, buffer, buffer.Length);
                    if (read <= 0) {
                        System.Console.WriteLine("应该向客户端应答长度为{0}字节的握手数据，但BIO_read取得的数据长度为:{1}, Errno:{2}", pending, read, OpenSslNative.GetSslError(ssl, read));
                        OpenSslNative.DisposeSsl(ssl);
                        PostReceive(socket);
                        return null;
                    }
                    // A new TaskCompletionSource is needed for each operation, because each can be
                    // completed only once.
                    completion = new System.Threading.Tasks.TaskCompletionSource<int>();
                    // The send is awaited before the next read, so handshake reads and writes on
                    // this connection never overlap.
                    WriteSocket(socket, buffer, 0, read, completion);
                    int sent = await completion.Task;
                    if (sent <= 0) {
                        OpenSslNative.DisposeSsl(ssl);
                        ReturnBuffer(buffer); return null;
                    }
                }
                // The loop breaks only after the send above, so the final handshake bytes still go
                // out.
                if (finished) break;
            } while (true);
            // On success the pooled buffer is returned, and the SSL object and both BIOs pass
            // together to the caller in the NativeSlot.
            ReturnBuffer(buffer);
            // SecureSocketStream reads the ciphertext to send from WriteBio, writes what the socket
            // gives into ReadBio and passes Ssl to SslRead and SslWrite.
            return new NativeSlot {
                ReadBio = readBio,
                WriteBio = writeBio,
                Ssl = ssl
            };
        }

        /// <summary>
        /// Reads the five-byte header at the start of data and returns its big-endian length field
        /// at offset 3 plus 5. For example, bytes 3 and 4 of 0x01 and 0x2C give 300, so the result
        /// is 305. It returns 0 unless byte 0 is 0x16 and byte 5 is 0x01, and it reads data[5]
        /// without a bounds check.
        /// </summary>
        private static unsafe int GetRecordLength(byte[] data) {
            if (data[0] != 0x16 || data[5] != 0x01) return 0;
            fixed (byte* p = data) {
                return WinSock.NetworkToHostOrder(*(ushort*)(p + 3)) + 5;
            }
        }

        /// <summary>
        /// Walks length bytes of data through fixed and length-prefixed offsets and returns the
        /// ASCII string at the end, or null as soon as any check fails.
        /// </summary>
        static unsafe string GetServerName(byte[] data, int length) {
            // Rejects null, short or mismatched input before pinning. Fewer than 44 bytes cannot
            // reach the first length field.
            if (length < 44 || null == data || data.Length < length || (data[0] != 0x16)) return null;
            fixed (byte* p = data) {
                if (*p != 0x16) return null;
                if (p[5] != 0x01) return null;
                // From offset 44 it skips a two-byte-prefixed block, then a one-byte-prefixed
                // block. For example, a prefix of 4 at offset 44 moves position to 44+4+2 = 50,
                // and a count of 1 there moves it to 52.
                int position = 44; if (position + 2 > length) return null;
                ushort suitesLength = WinSock.NetworkToHostOrder(*(ushort*)(p + position));
                position += suitesLength + 2; if (position >= length) return null;
                byte methodsLength = p[position]; position += methodsLength + 1; if (position + 2 > length) return null;
                // The next two-byte value must be at least 10 and the one after it must be 0.
                // Position then skips 6 bytes, requires a zero byte, and reads a name length
                // capped at 128.
                if (WinSock.NetworkToHostOrder(*(ushort*)(p + position)) < 10) return null; position += 2;
                if (position + 2 > length) return null;
                if (WinSock.NetworkToHostOrder(*(ushort*)(p + position)) != 0x0000) return null; position += 6;
                if (position >= length) return null;
                if (p[position] != 0x00) return null; position += 1;
                if (position + 2 > length) return null;
                ushort nameLength = WinSock.NetworkToHostOrder(*(ushort*)(p + position)); if (nameLength > 128) return null;
                position += 2; if (position + nameLength >= length) return null;
                // Copies nameLength bytes out of the pinned buffer, and each byte becomes one
                // ASCII character.
                byte* name = p + position; byte[] bytes = new byte[nameLength];
                System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)name, bytes, 0, nameLength);
                return System.Text.Encoding.ASCII.GetString(bytes);
            }
        }

        /// <summary>
        /// Hands out a pooled 4096-byte handshake buffer, or a new one when the queue is empty.
        /// </summary>
        static byte[] RentBuffer() {
            byte[] buffer = null; if (!handshakeBuffers.TryDequeue(out buffer))
                return new byte[4096]; return buffer;
        }
        static void ReturnBuffer(byte[] buffer) {
            // Keeps only 4096-byte buffers and stops queuing once more than 5000 are pooled. Null
            // is ignored.
            if (null == buffer || buffer.Length != 4096 || handshakeBuffers.Count > 5000) return;
            handshakeBuffers.Enqueue(buffer);
        }
        #region Windows平台下的IO模型预处理
        /// <summary>
        /// WSARecv，WSASend和其他Win32函数使用的参数
        /// </summary>
        public sealed class PendingOperation {
            /// <summary>
            /// Pins the buffer while the OS reads or writes it. It is left unallocated for a file
            /// transmit without a header buffer.
            /// </summary>
            public System.Runtime.InteropServices.GCHandle Handle;
            /// <summary>
            /// Completed once, by whichever path finishes the operation, with the byte count or -1.
            /// </summary>
            public System.Threading.Tasks.TaskCompletionSource<int> completion;
        }
        /// <summary>
        /// Sends an optional header slice and bytesToWrite bytes of file with TransmitFile on the
        /// connection's own structure. It records fileOffset in State.FileOffset, and the result
        /// arrives in OnTransmitCompleted or OnIoFailed.
        /// </summary>
        internal static unsafe void PostSend(System.IntPtr context,
            byte[] buffer, int offset, uint length,
            System.IntPtr file, int fileOffset, uint bytesToWrite,
            System.Threading.Tasks.TaskCompletionSource<int> completion) {
            PendingOperation operation = new PendingOperation {
                completion = completion
            };
            System.Runtime.InteropServices.GCHandle handle;
            // Only a real buffer is pinned. A default GCHandle reports IsAllocated as false, and
            // each release path checks that before calling Free.
            if (null != buffer) {
                handle = System.Runtime.InteropServices.GCHandle.Alloc(
                    buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            } else {
                handle = new System.Runtime.InteropServices.GCHandle();
            }
            operation.Handle = handle;
            WinSock.TransmitFileBuffers buffers;
            if (null != buffer) {
                // Head points offset bytes into the pinned array. With offset 10 and length 100,
                // array bytes 10 to 109 go out ahead of the file.
                buffers = new WinSock.TransmitFileBuffers {
                    Head = operation.Handle.AddrOfPinnedObject() + offset,
                    HeadLength = length
                };
            } else {
                buffers = new WinSock.TransmitFileBuffers();
            }
            // The connection's structure has carried earlier operations, so the registry id,
            // operation kind and InternalHigh are reset before the call.
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)(System.IntPtr)context;
            (*overlapped).OperationId = OperationRegistry.Register(operation);
            (*overlapped).Overlapped.Pointer = null; (*overlapped).Overlapped.InternalHigh = System.IntPtr.Zero;
            (*overlapped).Operation = NativeIo.Operation.TransmitFile;
            (*overlapped).State.FileOffset = fileOffset;
            // The buffer descriptor is passed only when a header exists; otherwise the pointer is
            // null.
            if (!WinSock.TransmitFile((*overlapped).Socket, file, bytesToWrite, 0, context, (null == buffer) ? null : &buffers,
                0)) {
                WinSock.WsaError error = (WinSock.WsaError)WinSock.GetLastError();
                // A pending result means the completion port will report the outcome, and a zero
                // error is treated the same way.
                if (WinSock.WsaError.IoPending == error || 0 == (int)error) {
                    return;// 操作正在后台执行
                }
                (*overlapped).State.FileOffset = 0;
                // The pin is freed and the operation dropped while the structure is still the
                // connection's; ReleaseConnection then returns it to the pool. Both happen before
                // the waiter is completed with -1, so its continuation never sees a pinned buffer
                // or a live socket.
                if (handle.IsAllocated) handle.Free();
                OperationRegistry.Release((*overlapped).OperationId);
                ReleaseConnection(context);
                completion.SetResult(-1);
            }
        }
        /// <summary>
        /// Ends the connection on its own structure through WinSock.Disconnect rather than reading.
        /// With flags 0x02 and Operation.Reuse, OnIoCompleted later hands the socket back to
        /// AcceptClient. With 0 and Operation.Close, the completion only finishes a
        /// still-registered waiter with -1.
        /// </summary>
        internal static unsafe void PostReceive(System.IntPtr context) {
            if (context == System.IntPtr.Zero) { return; }
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)(System.IntPtr)context;
            // A missing listener, a zeroed listener socket or a zero connection socket leaves
            // nothing to disconnect, so the structure is released immediately.
            if ((*overlapped).Listener == null || System.IntPtr.Zero == (*(*overlapped).Listener).Socket
                || System.IntPtr.Zero == (*overlapped).Socket) {
                ReleaseConnection(context);
                return;// 如果管道已经断开，不再读取数据
            } uint flags = (uint)((*(*overlapped).Listener).AcceptCount < acceptConcurrency && !isShuttingDown ? 0x02 : 0);
            (*overlapped).Operation = (flags == 0 ? NativeIo.Operation.Close : NativeIo.Operation.Reuse);
            // Example: with acceptConcurrency 9 and 7 accepts outstanding, flags is 0x02 and the
            // socket is kept for reuse. With 9 outstanding, or during shutdown, flags is 0 and it
            // is closed.
            if (!WinSock.Disconnect((*overlapped).Socket, (System.IntPtr)overlapped, flags, 0)) {
                WinSock.WsaError error = (WinSock.WsaError)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                // Only an immediate failure releases here; otherwise the outcome arrives through
                // the completion port.
                if (error != WinSock.WsaError.IoPending && 0 != (int)error) {
                    ReleaseConnection((System.IntPtr)overlapped);
                }
            }
        }
        /// <summary>
        /// One WSARecv. Every read rents its own structure from ConnectionPool, because
        /// OnReceiveCompleted and OnIoFailed give it back; context is the connection's own.
        /// </summary>
        internal static unsafe void ReadSocket(System.IntPtr context, byte[] buffer, int offset, int count,
            System.Threading.Tasks.TaskCompletionSource<int> completion) {
            NativeIo.OverlappedEx* connection = (NativeIo.OverlappedEx*)context;
            // The socket and listener are copied into the rented structure, so OnReceiveCompleted
            // and OnIoFailed can reach both without the connection's own structure.
            NativeIo.OverlappedEx* overlapped = ConnectionPool.RentHandle();
            (*overlapped).Socket = (*connection).Socket;
            (*overlapped).Listener = (*connection).Listener;
            (*overlapped).Operation = NativeIo.Operation.Receive;
            PendingOperation operation = new PendingOperation {
                Handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned),
                completion = completion
            };
            (*overlapped).OperationId = OperationRegistry.Register(operation);
            // Reads at most count bytes into the pinned array starting at offset. A nonzero return
            // is a failure unless the error is pending or zero.
            if (0 != WinSock.Receive((*overlapped).Socket, operation.Handle.AddrOfPinnedObject() + offset, count, (System.IntPtr)overlapped)) {
                WinSock.WsaError error = (WinSock.WsaError)WinSock.GetLastError();
                if (WinSock.WsaError.IoPending == error || 0 == (int)error) {
                    return;
                }
                // On immediate failure the registry entry, the pin and the rented structure are
                // all undone before the waiter sees -1.
                OperationRegistry.Release((*overlapped).OperationId);
                operation.Handle.Free();
                ConnectionPool.ReturnHandle(overlapped);
                completion.SetResult(-1);
            }
        }

        /// <summary>
        /// One WSASend on the connection's own structure, which OnSendCompleted keeps.
        /// </summary>
        internal static unsafe void WriteSocket(System.IntPtr context, byte[] buffer, int offset, int count,
            System.Threading.Tasks.TaskCompletionSource<int> completion) {
            // The connection's own structure carries this send, so its Overlapped part is cleared
            // before reuse.
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)context;
            PendingOperation operation = new PendingOperation {
                Handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned),
                completion = completion
            };
            (*overlapped).Overlapped = default(NativeIo.Overlapped);
            (*overlapped).Operation = NativeIo.Operation.Send;
            (*overlapped).OperationId = OperationRegistry.Register(operation);
            // Sends count bytes starting at offset in one call. OnSendCompleted passes on the byte
            // count that the completion reports.
            if (0 != WinSock.Send((*overlapped).Socket, operation.Handle.AddrOfPinnedObject() + offset, count, context)) {
                WinSock.WsaError error = (WinSock.WsaError)WinSock.GetLastError();
                if (WinSock.WsaError.IoPending == error || 0 == (int)error) {
                    return;
                }
                // ReleaseConnection takes the operation back from the registry and frees the pin.
                ReleaseConnection(context);
                // After this -1 the context has already gone back to ConnectionPool with its
                // socket closed, so the caller must not use it again.
                completion.SetResult(-1);
            }
        }

        /// <summary>
        /// Posts count AcceptEx calls on the listener, each on a new overlapped socket bound to
        /// the completion callback.
        /// </summary>
        static unsafe void PostAccept(NativeIo.ListenerState* listener, int count) {
            // Each new socket is created like the listener's and bound to the completion callback
            // before AcceptEx can use it.
            for (int i = 0; i < count; i++) {
                System.IntPtr socket = WinSock.CreateSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP, System.IntPtr.Zero, 0u, 1u);
                NativeIo.BindCompletionCallback(socket, completionCallback, System.UIntPtr.Zero);
                NativeIo.OverlappedEx* overlapped = ConnectionPool.RentHandle();
                (*overlapped).Socket = socket;
                (*overlapped).Listener = listener;
                AcceptClient((System.IntPtr)overlapped);
            }
        }

        /// <summary>
        /// Hands the structure's socket, new or left for reuse by DisconnectEx, to AcceptEx on its
        /// listener. The call counts in AcceptCount until ContinueAccept takes it.
        /// </summary>
        static unsafe void AcceptClient(System.IntPtr context) {
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)context;
            NativeIo.ListenerState* listener = (*overlapped).Listener;
            // During shutdown, or once the listener's socket is zero, the structure is released
            // with its socket instead of being reposted.
            if (isShuttingDown || System.IntPtr.Zero == (*listener).Socket) {
                ReleaseConnection(context);
                return;
            }
            (*overlapped).Overlapped = default(NativeIo.Overlapped);
            (*overlapped).Operation = NativeIo.Operation.Accept;
            (*overlapped).OperationId = -1;
            // Counted before the call. ContinueAccept decrements it on completion, and the branch
            // below decrements it on an immediate failure.
            System.Threading.Interlocked.Increment(ref (*listener).AcceptCount);
            if (!WinSock.Accept((*listener).Socket, (*overlapped).Socket, (*overlapped).Addresses, NativeIo.OverlappedEx.AddressLength, context)) {
                WinSock.WsaError error = (WinSock.WsaError)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (WinSock.WsaError.IoPending != error && 0 != (int)error) {
                    System.Threading.Interlocked.Decrement(ref (*listener).AcceptCount);
                    ReleaseConnection(context);
                }
            }
        }

        /// <summary>
        /// A finished accept: the socket takes the listener's context, a new AcceptEx takes the
        /// place of this one, and the connection (for a secure listener after its handshake) goes
        /// to the listener's callback.
        /// </summary>
        static unsafe void ContinueAccept(NativeIo.OverlappedEx* overlapped) {
            NativeIo.ListenerState* listener = (*overlapped).Listener;
            System.Threading.Interlocked.Decrement(ref (*listener).AcceptCount);
            System.IntPtr listenSocket = (*listener).Socket;
            // Copies the listener's context onto the accepted socket, as AcceptEx sockets need
            // before ordinary socket calls treat them as connected.
            WinSock.SetSocketOption((*overlapped).Socket, SocketOptionLevel.Socket, SocketOptionName.UpdateAcceptContext, &listenSocket, System.IntPtr.Size);
            // One new accept replaces the one that just completed, so the number outstanding stays
            // steady.
            if (!isShuttingDown) {
                PostAccept(listener, 1);
            }
            // The listener's callback is found by its index into the static array.
            Action<ITransport> callback = callbacks[(*listener).CallbackIndex];
            System.IntPtr context = (System.IntPtr)overlapped;
            if (!(*listener).Secure) {
                callback(new StreamConnection(context));
                return;
            }
            // The handshake runs asynchronously. A faulted task disconnects through PostReceive,
            // while a null result is left as is and the callback is not called.
            HandshakeAsync(context).ContinueWith(task => {
                if (task.IsFaulted) {
                    PostReceive(context);
                } else if (null != task.Result) {
                    callback(new SecureSocketStream(context, task.Result));
                }
            });
        }

        /// <summary>
        /// Single entry point for completions on every socket bound in this file. A nonzero
        /// errorCode goes to OnIoFailed before the Operation field is read.
        /// </summary>
        static unsafe void OnIoCompleted(int errorCode, int bytes, System.IntPtr context) {
            if (context == System.IntPtr.Zero) { return; }
            if (errorCode != 0) { OnIoFailed(errorCode, context); return; }
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)(System.IntPtr)context;
            if ((System.IntPtr)overlapped == System.IntPtr.Zero) { return; }
            // The Operation value written just before each native call picks the handler. Each
            // handler is wrapped so an exception cannot escape back into the native callback.
            switch ((*overlapped).Operation) {
                // Reuse: Disconnect kept the socket open, so it goes straight back into AcceptEx.
                case NativeIo.Operation.Reuse: {
                        try {
                            AcceptClient((System.IntPtr)overlapped);
                        }
                        catch (System.Exception) {
                        }
                        break;
                    }
                // Release: only the structure goes back to the pool.
                case NativeIo.Operation.Release: {
                        ConnectionPool.ReturnHandle(overlapped);
                        return;
                    }
                case NativeIo.Operation.Accept: {
                        try {
                            ContinueAccept(overlapped);
                        }
                        catch (System.Exception) {
                        }
                        return;
                    }
                case NativeIo.Operation.Receive: {
                        try {
                            OnReceiveCompleted(bytes, overlapped);
                        }
                        catch (System.Exception) {
                        }
                        return;
                    }
                case NativeIo.Operation.Send: {
                        try {
                            OnSendCompleted(bytes, overlapped);
                        }
                        catch (System.Exception) {
                        }
                        return;
                    }
                case NativeIo.Operation.TransmitFile: {
                        try {
                            OnTransmitCompleted(bytes, overlapped);
                        }
                        catch (System.Exception) {
                        }
                        return;
                    }
                // Close: any waiter still registered on the structure is unpinned and completed
                // with -1.
                case NativeIo.Operation.Close: {
                        if ((*overlapped).Socket != System.IntPtr.Zero) {
                            PendingOperation operation; OperationRegistry.TryTake((*overlapped).OperationId, out operation);
                            (*overlapped).OperationId = -1;
                            if (null != operation && operation.Handle.IsAllocated) { operation.Handle.Free(); }
                            if (null != operation && null != operation.completion) { operation.completion.SetResult(-1); }
                        }
                        return;
                    }
            }
        }

        static unsafe void OnIoFailed(int errorCode, System.IntPtr context) {
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)(System.IntPtr)context;
            System.Threading.Tasks.TaskCompletionSource<int> completion = null;
            if ((System.IntPtr)overlapped != System.IntPtr.Zero) {
                // The registry entry is taken first, so the pin is freed and the waiter found
                // whatever the error code is.
                PendingOperation operation; OperationRegistry.TryTake((*overlapped).OperationId, out operation);
                if (null != operation) {
                    // A file transmit without a header buffer has no pin to free.
                    if (operation.Handle.IsAllocated) operation.Handle.Free();
                    // Receive, send and file transmit waiters are completed here; their result is
                    // always -1 whichever error code arrived.
                    if ((*overlapped).Operation == NativeIo.Operation.Receive || (*overlapped).Operation == NativeIo.Operation.Send
                        || (*overlapped).Operation == NativeIo.Operation.TransmitFile) {
                        completion = operation.completion;
                    }
                    (*overlapped).OperationId = -1;
                    // A failed receive used a structure rented by ReadSocket, so that structure
                    // goes back to the pool. Setting overlapped to null makes the cleanup below
                    // skip it.
                    if ((*overlapped).Operation == NativeIo.Operation.Receive) {
                        ConnectionPool.ReturnHandle(overlapped);
                        overlapped = null;
                    }
                }
            }
            // Each listed code and the default branch do the same thing: complete the waiter with
            // -1.
            switch ((uint)errorCode) {
                case 3221225760: {
                        if (null != completion) {
                            completion.SetResult(-1);
                        }
                        break;
                    }
                case 3221225997: {
                        if (null != completion) {
                            completion.SetResult(-1);
                        }
                        break;
                    }
                case 3221226047: {
                        if (null != completion) completion.SetResult(-1);
                        break;
                    }
                default: {// 远端断开了socket
                        if (null != completion) completion.SetResult(-1);
                        break;
                    }
            }
            // For a structure the connection still owns, a live listener means disconnecting
            // through PostReceive, which may reuse the socket. Otherwise the socket is released.
            if ((System.IntPtr)overlapped != System.IntPtr.Zero) {
                if ((*overlapped).Listener != null && System.IntPtr.Zero != (*(*overlapped).Listener).Socket) {
                    PostReceive(context);// 这里用于继续下一次请求
                } else {
                    if ((*overlapped).Socket != System.IntPtr.Zero) {
                        ReleaseConnection(context);
                    }  // 这里用于断开连接
                }
            }
        }
        /// <summary>
        /// The structure here is the one ReadSocket rented, not the connection's own.
        /// </summary>
        static unsafe void OnReceiveCompleted(int bytes, NativeIo.OverlappedEx* overlapped) {
            PendingOperation operation;
            OperationRegistry.TryTake((*overlapped).OperationId, out operation);
            if (null == operation) { System.Console.WriteLine("****错误：WinTcpEngine: 一次读取事件完成，但是任务对象为空，该连接将被连接。"); System.Console.WriteLine("          接收数据大小：{0}bytes，Socket句柄：0x{1}", bytes, ((System.IntPtr)(*overlapped).Socket).ToInt64().ToString("X8")); ReleaseConnection((System.IntPtr)overlapped); return; }
            // The pin is freed before the waiter resumes, so the caller may reuse or drop its
            // buffer.
            operation.Handle.Free();
            // Zero bytes means the peer closed. Releasing the rented structure closes its socket,
            // which is the connection's socket, so the whole connection ends.
            if (bytes < 1) {
                ReleaseConnection((System.IntPtr)overlapped);
                if (null != operation) operation.completion.SetResult(-1);
                return;
            }
            // When data arrived, only the rented structure is pooled and the socket stays open.
            ConnectionPool.ReturnHandle(overlapped);
            if (null != operation) operation.completion.SetResult(bytes);
        }
        /// <summary>
        /// Runs on the connection's own structure, and its OperationId is set to -1 as soon as the
        /// entry is taken.
        /// </summary>
        static unsafe void OnSendCompleted(int bytes, NativeIo.OverlappedEx* overlapped) {
            PendingOperation operation;
            OperationRegistry.TryTake((*overlapped).OperationId, out operation); (*overlapped).OperationId = -1;
            if (null == operation) {
                ReleaseConnection((System.IntPtr)overlapped);
                System.Console.WriteLine("**** IOCP: TcpEngine: 一次发送操作已经完成，但 任务对象 为空");
                return;
            }
            operation.Handle.Free();
            // A send completion reporting zero or fewer bytes counts as a dead connection. The
            // connection is released and the waiter sees -1 rather than 0.
            if (bytes <= 0) {
                ReleaseConnection((System.IntPtr)overlapped);
                bytes = -1;
            }
            operation.completion.SetResult(bytes);
        }

        /// <summary>
        /// Mirrors OnSendCompleted for TransmitFile and also clears State.FileOffset for the
        /// structure's next use.
        /// </summary>
        static unsafe void OnTransmitCompleted(int bytes, NativeIo.OverlappedEx* overlapped) {
            PendingOperation operation;
            OperationRegistry.TryTake((*overlapped).OperationId, out operation);
            if (null == operation) { System.Console.WriteLine("* IOCP: TcpEngine: 一次SendFile发送操作已经完成，但GCHandle对象为空"); return; }
            if (operation.Handle.IsAllocated) { operation.Handle.Free(); }
            (*overlapped).State.FileOffset = 0;
            if (bytes <= 0) {
                ReleaseConnection((System.IntPtr)overlapped);
                bytes = -1;
            }
            operation.completion.SetResult(bytes);
        }

        /// <summary>
        /// Tears down one structure: frees any registered pin, returns the structure to
        /// ConnectionPool, then shuts down and closes its socket.
        /// </summary>
        static unsafe void ReleaseConnection(System.IntPtr context) {
            if (context == System.IntPtr.Zero) {
                return;
            }
            NativeIo.OverlappedEx* overlapped = (NativeIo.OverlappedEx*)(System.IntPtr)context;
            if ((System.IntPtr)overlapped == System.IntPtr.Zero) {
                return;
            }
            PendingOperation operation;// 释放资源
            if (OperationRegistry.TryTake((*overlapped).OperationId, out operation) && null != operation && null != operation && operation.Handle.IsAllocated) {
                operation.Handle.Free();
            }
            // The handle is copied out before ReturnHandle because the pooled structure can be
            // rented again straight away.
            System.IntPtr socket = (*overlapped).Socket; ConnectionPool.ReturnHandle(overlapped);// 释放操作系统
            if (socket == System.IntPtr.Zero)
                return;
            WinSock.Shutdown(socket, WinSock.ShutdownHow.Both);
            WinSock.Close(socket);
        }
        #endregion
    }
    /// <summary>
    /// Wraps a connection whose handshake finished, so callers read and write plaintext while
    /// ciphertext moves between the socket, via ConnectionBase's reads and writes, and the slot's
    /// memory BIOs.
    /// </summary>
    public sealed class SecureSocketStream : ConnectionBase {
        /// <summary>
        /// slot becomes null exactly once, in Disconnect, and ReadAsync treats a null slot as
        /// closed.
        /// </summary>
        private NativeSlot slot; internal SecureSocketStream(System.IntPtr handle, NativeSlot slot) : base(handle) { this.slot = slot; }
        /// <summary>
        /// The finalizer runs Disconnect, which returns at once if slot is already null.
        /// </summary>
        ~SecureSocketStream() { Disconnect(); }

        public override bool Enabled { get { return true; } }

        /// <summary>
        /// Plaintext the TLS library already holds comes first; otherwise ciphertext from the
        /// socket goes into the read BIO, and any output the TLS library produces meanwhile is
        /// flushed as WriteAsync flushes it. -1 once the peer has gone.
        /// </summary>
        public async override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count) {
            // Copied to a local so that the whole loop uses one set of handles even if Disconnect
            // clears the field meanwhile.
            NativeSlot current = slot;
            if (!IsOpen || null == current)
                return -1;
            while (true) {
                // Plaintext that OpenSSL has already decrypted comes out without touching the
                // socket.
                int read = SslRead(current.Ssl, buffer, offset, count);
                if (read > 0)
                    return read;
                OpenSslNative.SslErrorCode error = OpenSslNative.GetSslError(current.Ssl, read);
                // Only WantRead and WantWrite keep the loop going. Any other code, including a
                // clean close, gives -1.
                if (OpenSslNative.SslErrorCode.WantRead != error && OpenSslNative.SslErrorCode.WantWrite != error)
                    return -1;
                // A zero-count WriteAsync only flushes writeBio, so records OpenSSL produced go
                // out before the loop waits for more input.
                if (!await WriteAsync(buffer, offset, 0))
                    return -1;
                byte[] data = BufferPool.Rent();
                // One socket read per round. Its ciphertext is copied into the read BIO, and the
                // loop then tries SslRead again.
                int received = await ReadChunkAsync(data, 0, data.Length);
                int written = received > 0 ? OpenSslNative.WriteBytes(current.ReadBio, data, received) : -1;
                BufferPool.Return(data);
                // A closed or failed socket read gives received of zero or less, which makes
                // written -1, so the loop ends.
                if (written <= 0)
                    return -1;
            }
        }

        /// <summary>
        /// Pins the array only for the native call and adds offset to the pinned address.
        /// </summary>
        private static unsafe int SslRead(System.IntPtr ssl, byte[] buffer, int offset, int count) {
            fixed (byte* p = buffer) {
                return OpenSslNative.ReadRaw(ssl, (System.IntPtr)(p + offset), count);
            }
        }

        /// <summary>
        /// Alternates two steps: flush writeBio completely, then encrypt part of the buffer into
        /// writeBio. For example, if SslWrite took 16384 bytes per call, 40000 bytes would go as
        /// 16384, 16384 and 7232, each followed by a flush.
        /// </summary>
        public async override System.Threading.Tasks.Task<bool> WriteAsync(byte[] buffer, int offset, int count) {
            if (!IsOpen)
                return false;
            while (true) {
                // 将（剩余的）加密后的数据发送给远端/应用层
                while (OpenSslNative.PendingBytes(slot.WriteBio) > 0) {
                    // Each pooled 16384-byte buffer takes at most that much ciphertext per pass.
                    byte[] data = BufferPool.Rent(); // 获取原始数据
                    int length = OpenSslNative.ReadBytes(slot.WriteBio, data, data.Length);
                    // A failed send disconnects the whole stream.
                    bool sent = await WriteAllAsync(data, 0, length); // 异步向远端发送原始数据

                    BufferPool.Return(data); // 回收缓存
                    if (!sent) {
                        Disconnect();
                        return false;
                    }
                }

                // Reached only right after a full flush, so returning here leaves no ciphertext
                // unsent.
                if (count <= 0)
                    return true;

                int written = SslWrite(slot.Ssl, buffer, offset, count);
                if (written > 0) {
                    offset += written; count -= written;
                } else {
                    ulong errno = OpenSslNative.GetErrorCode();
                    System.Console.WriteLine("** WinSslSocket的SendAsync函数中，SSL_write函数写入SSL失败，函数返回值是：{0}, errno:{1}",
                        written, errno);
                    // The same call would fail again with the same count.
                    return false;
                }
            }
        }

        /// <summary>
        /// Counterpart of SslRead for encryption, with the same pinning and offset handling.
        /// </summary>
        private static unsafe int SslWrite(System.IntPtr ssl, byte[] buffer, int offset, int count) {
            fixed (byte* p = buffer) {
                return OpenSslNative.WriteRaw(ssl, (System.IntPtr)(p + offset), count);
            }
        }

        /// <summary>
        /// Sends an optional plaintext header, then length bytes of the file starting at position,
        /// each chunk encrypted through WriteAsync.
        /// </summary>
        public async override System.Threading.Tasks.Task<bool> SendToAsync(byte[] buffer, int offset, int count, string path, int position, int length) {
            if (!IsOpen)
                return false;
            if (null != buffer) {
                bool written = await WriteAsync(buffer, offset, count);
                if (!written)
                    return false;
            }
            using (System.IO.FileStream stream = System.IO.File.OpenRead(path)) {
                byte[] chunk; int read, sent = 0;
                chunk = new byte[32768];
                // A position of 0 or less leaves the stream at its start.
                if (position > 0) {
                    stream.Position = position;
                }
                for (sent = 0; sent < length; sent += read) {
                    // Chunks are at most 32768 bytes, so a length of 70000 is read as 32768, 32768
                    // and 4464.
                    read = System.Math.Min(32768, length - sent);
                    read = stream.Read(chunk, 0, read);
                    // Reaching end of file before length bytes counts as success.
                    if (read <= 0) {
                        return true;
                    }
                    var task = WriteAsync(chunk, 0, read);
                    if (!(await task))
                        return false;
                }
                chunk = null;
            }
            return true;
        }

        public async override void Disconnect() {
            // Interlocked.Exchange lets only the first of several calls, the finalizer included,
            // do the teardown.
            NativeSlot current = System.Threading.Interlocked.Exchange(ref slot, null);
            if (null == current)
                return;
            // Ciphertext still waiting in writeBio is sent on a best-effort basis, and send errors
            // are ignored.
            byte[] data = null; int length = OpenSslNative.PendingBytes(current.WriteBio);
            if (length > 0) {
                data = new byte[length];
                length = OpenSslNative.ReadBytes(current.WriteBio, data, length);
                if (length > 0) {
                    try { await WriteAllAsync(data, 0, length); } catch { }
                }
            }
            // The SSL object is disposed before the base connection is closed.
            OpenSslNative.DisposeSsl(current.Ssl); Close();
        }

        /// <summary>
        /// Pool of 16384-byte ciphertext buffers, separate from the 4096-byte handshake pool.
        /// </summary>
        private static class BufferPool {
            private const int MaxPooled = 16000;
            private const int BufferSize = 16384;
            internal static byte[] Rent() {
                byte[] buffer = null;
                if (!pool.TryDequeue(out buffer)) {
                    return new byte[BufferSize];
                }
                return buffer;
            }
            internal static void Return(byte[] buffer) {
                // Null or wrong-sized buffers are dropped, and the queue stops growing once it
                // holds more than 16000.
                if (pool.Count > MaxPooled || buffer == null || buffer.Length != BufferSize) {
                    return;
                }
                pool.Enqueue(buffer);
            }
            private static System.Collections.Concurrent.ConcurrentQueue<byte[]> pool = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
        }
    }
}
