/*
 * Starts non-blocking reads, writes and header-plus-file sends on integer descriptors, and reports
 * each outcome through a TaskCompletionSource<int>. Each operation object registers with
 * EpollLoop.SubmitIo, and when its callback fires it makes one Recv, Send or sendfile call. On
 * EINTR, on EAGAIN or after a partial send, it calls Start again to wait once more. All three
 * share one result rule: a positive value is bytes done, 0 means the wait ended with
 * IoResult.None, and -1 means failure or a closed peer. Listen and ListenSecure start a
 * SocketListener that hands each accepted transport to onNewSocket.
 */
using Codes;

namespace Transport
{
    using System;
    using System.Threading.Tasks;

    public static class IoHelpers
    {
        /// <summary>
        /// The flags of every Recv and Send call below: a send to a peer that has gone fails with
        /// EPIPE instead of raising SIGPIPE.
        /// </summary>
        const int MSG_NOSIGNAL = 0x4000;

        public static void Listen(string address, ushort port, Action<ITransport> onNewSocket)
        {
            Listen(address, port, false, onNewSocket);
        }

        public static void ListenSecure(string address, ushort port, Action<ITransport> onNewSocket)
        {
            Listen(address, port, true, onNewSocket);
        }

        /// <summary>
        /// Shared by Listen and ListenSecure, which differ only in isSecure. onNewSocket is
        /// handed on to the SocketListener.
        /// </summary>
        private static void Listen(string address, ushort port, bool isSecure, Action<ITransport> onNewSocket)
        {
            // No reference to the listener is kept after Start returns.
            var listener = new SocketListener(address, port, isSecure, onNewSocket);
            listener.Start();
        }

        /// <summary>
        /// Makes a single Recv once the descriptor is readable, so tcs may complete with fewer
        /// bytes than count.
        /// </summary>
        internal static void StartReceive(int sfd, byte[] buffer, int offset, int count, TaskCompletionSource<int> tcs)
        {
            var operation = new ReceiveOperation
            {
                Handle = sfd,
                Completion = tcs,
                Buffer = buffer,
                Offset = offset,
                Count = count
            };
            operation.Start();
        }

        /// <summary>
        /// Completes tcs only after all count bytes have gone, or with 0 or -1 if a wait or send
        /// fails partway through.
        /// </summary>
        internal static void StartSend(int sfd, byte[] buffer, int offset, int count, TaskCompletionSource<int> tcs)
        {
            var operation = new SendOperation
            {
                Handle = sfd,
                Completion = tcs,
                Buffer = buffer,
                Offset = offset,
                Count = count
            };
            operation.Start();
        }

        /// <summary>
        /// Sends count bytes of buffer, then fileCount bytes of the file from fileOffset with
        /// sendfile. Completes with count + fileCount once every byte has gone, with 0 when a wait
        /// timed out and -1 on failure.
        /// </summary>
        internal static void StartFileTransfer(int sfd, byte[] buffer, int offset, int count, int file, int fileOffset,
            int fileCount, TaskCompletionSource<int> tcs)
        {
            // Total is what a full transfer reports: for example, a count of 100 and a fileCount
            // of 4096 give 4196.
            var operation = new FileTransferOperation
            {
                Handle = sfd,
                Completion = tcs,
                File = file,
                FileOffset = fileOffset,
                Remaining = fileCount,
                Total = count + fileCount
            };
            // The buffer goes out first through its own completion source; the file part starts
            // only after it, so the header bytes always come before the file bytes on the socket.
            var header = new TaskCompletionSource<int>();
            StartSend(sfd, buffer, offset, count, header);
            // ExecuteSynchronously runs this continuation on the thread that completed the header,
            // so the file part is queued without a thread-pool hop.
            header.Task.ContinueWith(task =>
            {
                if (task.Result > 0)
                {
                    operation.Start();
                }
                else
                {
                    // A header result of 0 or -1 is passed on unchanged, and the file is never
                    // touched.
                    tcs.SetResult(task.Result);
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        internal static void ReleaseHandle(int sfd)
        {
            // Only cancels the descriptor's EpollLoop slot; no close call is made here.
            EpollLoop.CancelSlot(sfd);
        }

        /// <summary>
        /// One pending receive; StartReceive fills the fields, and they stay fixed across re-waits.
        /// </summary>
        private sealed class ReceiveOperation
        {
            public int Handle;
            public TaskCompletionSource<int> Completion;
            public byte[] Buffer;
            public int Offset;
            public int Count;

            internal void Start()
            {
                // If registration is refused, no callback will come, so the task is failed at
                // once.
                var ok = EpollLoop.SubmitIo(Handle, EpollLoop.IoResult.Readable, OnStatusChanged, null);
                if (!ok)
                {
                    Completion.SetResult(-1);
                }
            }

            internal void OnStatusChanged(EpollLoop.IoResult status, object state)
            {
                if (status == EpollLoop.IoResult.None)
                {
                    Completion.SetResult(0);
                    return;
                }

                // Any status other than Readable, including Writable, ends the read with -1.
                if (status != EpollLoop.IoResult.Readable)
                {
                    Completion.SetResult(-1);
                    return;
                }

                var readLength = LibcApi.Recv(Handle, Buffer, Offset, Count, MSG_NOSIGNAL);
                if (readLength == -1)
                {
                    var errno = LibcApi.GetLastError();
                    // Nothing was read on EINTR or EAGAIN, so the operation waits again with the
                    // same buffer.
                    if (errno == ResultCode.EINTR
                        || errno == ResultCode.EAGAIN
                    )
                    {
                        Start();
                        return;
                    }
                }

                // Recv returns 0 when the peer shuts down in order; it is mapped to -1 so that 0
                // keeps meaning the None status. Other errors arrive here as -1.
                if (readLength == 0) readLength = -1;
                Completion.SetResult(readLength);
            }
        }

        /// <summary>
        /// The file part of one transfer. Like SendOperation, it waits for the socket to take
        /// more after every partial or refused sendfile.
        /// </summary>
        private sealed class FileTransferOperation
        {
            public int Handle;
            public TaskCompletionSource<int> Completion;
            public int File;
            /// <summary>
            /// Passed by ref to sendfile, which advances it by the bytes sent, so every call
            /// resumes where the last one stopped.
            /// </summary>
            public long FileOffset;
            public int Remaining;
            public int Total;

            internal void Start()
            {
                // Reached at once when fileCount is 0, and after the last chunk; either way the
                // full Total is reported.
                if (Remaining <= 0)
                {
                    Completion.SetResult(Total);
                    return;
                }
                var ok = EpollLoop.SubmitIo(Handle, EpollLoop.IoResult.Writable, OnStatusChanged, null);
                if (!ok)
                {
                    Completion.SetResult(-1);
                }
            }

            internal void OnStatusChanged(EpollLoop.IoResult status, object state)
            {
                if (status == EpollLoop.IoResult.None)
                {
                    Completion.SetResult(0);
                    return;
                }

                if (status != EpollLoop.IoResult.Writable)
                {
                    Completion.SetResult(-1);
                    return;
                }

                // Sends up to Remaining bytes in one call; the kernel may send fewer.
                var bytesSent = LibcApi._libc__sendfile(Handle, File, ref FileOffset, Remaining);
                if (bytesSent == -1)
                {
                    var errno = LibcApi.GetLastError();
                    if (errno == ResultCode.EINTR
                        || errno == ResultCode.EAGAIN
                    )
                    {
                        Start();
                        return;
                    }

                    Completion.SetResult(-1);
                }
                else if (bytesSent == 0)
                {
                    // The file ended before fileCount bytes: the transfer falls short.
                    Completion.SetResult(Total - Remaining);
                }
                else
                {
                    // For example, with Remaining at 4096 and 1500 bytes sent, 2596 are left, and
                    // the operation waits for the socket to become writable again.
                    Remaining -= bytesSent;
                    Start();
                }
            }
        }

        /// <summary>
        /// One pending send; Offset and Count move forward as partial sends succeed.
        /// </summary>
        private sealed class SendOperation
        {
            public int Handle;
            public TaskCompletionSource<int> Completion;
            public byte[] Buffer;
            public int Offset;
            public int Count;

            internal void Start()
            {
                var ok = EpollLoop.SubmitIo(Handle, EpollLoop.IoResult.Writable, OnStatusChanged, null);
                if (!ok)
                {
                    Completion.SetResult(-1);
                }
            }

            internal void OnStatusChanged(EpollLoop.IoResult status, object state)
            {
                if (status == EpollLoop.IoResult.None)
                {
                    Completion.SetResult(0);
                    return;
                }

                if (status != EpollLoop.IoResult.Writable)
                {
                    Completion.SetResult(-1);
                    return;
                }

                var bytesSent = LibcApi.Send(Handle, Buffer, Offset, Count, MSG_NOSIGNAL);
                if (bytesSent == -1)
                {
                    var errno = LibcApi.GetLastError();
                    if (errno == ResultCode.EINTR
                        || errno == ResultCode.EAGAIN
                    )
                    {
                        // 继续监听写入是否处在可用状态
                        Start();
                        return;
                    }

                    Completion.SetResult(-1);
                }
                else
                {
                    // For example, with Offset 0 and Count 10, a send of 6 bytes leaves Offset 6
                    // and Count 4 for the next wait.
                    Count -= bytesSent;
                    Offset += bytesSent;

                    if (Count > 0)
                    {
                        Start();
                    }
                    else
                    {
                        // Reports the size of this final send only: 10 bytes sent as 6 then 4
                        // complete with 4. StartFileTransfer only tests whether the value is
                        // positive.
                        Completion.SetResult(bytesSent);
                    }
                }
            }
        }
    }
}
