/*
 * Register prepares each descriptor for closing with linger, a zero-timeout poll and a shutdown,
 * then parks it in a shared pending list or closes it inline. Background CloseLoop threads swap
 * that list out under syncRoot and close the entries outside the lock. One loop starts with the
 * class, and more start when the backlog grows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Codes;

namespace Transport
{
    /// <summary>
    /// Closes sockets off the caller's thread, retrying closes that fail with EINTR.
    /// </summary>
    internal static class SocketDispatcher
    {
        /// <summary>
        /// Shared list of descriptors awaiting close; it is guarded by syncRoot and replaced
        /// wholesale by SwapPending.
        /// </summary>
        private static IList<int> pendingHandles;

        private static readonly object syncRoot;

        private static int workerCount;

        private static readonly int maxWorkers;

        static SocketDispatcher()
        {
            SocketDispatcher.pendingHandles = new List<int>(500);
            SocketDispatcher.syncRoot = new object();
            SocketDispatcher.workerCount = 0;
            SocketDispatcher.maxWorkers = 2;
            // The initial 2 is overwritten by the processor count clamped to 2..10; for example,
            // 16 processors give 10.
            SocketDispatcher.maxWorkers = Environment.ProcessorCount;
            if (SocketDispatcher.maxWorkers < 2)
            {
                SocketDispatcher.maxWorkers = 2;
            }
            if (SocketDispatcher.maxWorkers > 10)
            {
                SocketDispatcher.maxWorkers = 10;
            }
            new Thread(new ThreadStart(SocketDispatcher.CloseLoop))
            {
                IsBackground = true
            }.Start();
        }

        public static void Register(int fd)
        {
            if (fd < 3)
            {
                return;
            }
            LibcApi.SetLinger(fd, true, 5);
            LibcApi.PollFd[] array = new LibcApi.PollFd[1];
            array[0] = new LibcApi.PollFd
            {
                Fd = fd,
                Events = LibcApi.PollEvents.In
            };
            // A poll with a zero timeout only checks whether input is waiting. With none, the
            // shutdown uses mode 2; otherwise it uses mode 1.
            int num = LibcApi.Poll(array, 1, 0);
            LibcApi.Shutdown(fd, (num < 1) ? 2 : 1);
            // While the running loops number at most maxWorkers, the handle is queued; the inline
            // close below is used otherwise.
            if (Interlocked.CompareExchange(ref SocketDispatcher.workerCount, 0, -1) <= SocketDispatcher.maxWorkers)
            {
                lock (SocketDispatcher.syncRoot)
                {
                    SocketDispatcher.pendingHandles.Add(fd);
                    // A backlog of 100 or more starts an extra loop; a failure to start one is
                    // ignored and the handle stays queued.
                    if (SocketDispatcher.pendingHandles.Count >= 100)
                    {
                        try
                        {
                            new Thread(new ThreadStart(SocketDispatcher.CloseLoop))
                            {
                                IsBackground = true
                            }.Start();
                        }
                        catch
                        {
                        }
                    }
                    return;
                }
            }
            // An inline close that fails with EINTR is queued for retry.
            if (LibcApi.Close(fd) == -1 && LibcApi.GetLastError() == ResultCode.EINTR)
            {
                lock (SocketDispatcher.syncRoot)
                {
                    SocketDispatcher.pendingHandles.Add(fd);
                }
            }
        }

        /// <summary>
        /// An empty pending list is kept and the caller's own list comes back. Otherwise the
        /// caller's list becomes the new pending list and the full one is returned, so the lock is
        /// held only for the swap.
        /// </summary>
        private static IList<int> SwapPending(IList<int> replacement)
        {
            lock (SocketDispatcher.syncRoot)
            {
                if (SocketDispatcher.pendingHandles.Count < 1)
                {
                    return replacement;
                }
                IList<int> result = SocketDispatcher.pendingHandles;
                SocketDispatcher.pendingHandles = replacement;
                return result;
            }
        }

        private static void CloseLoop()
        {
            Interlocked.Increment(ref SocketDispatcher.workerCount);
            IList<int> list = new List<int>(300);
            while (true)
            {
                list.Clear();
                list = SocketDispatcher.SwapPending(list);
                if (list.Count < 1)
                {
                    // Worked example: with 3 loops running, an idle one decrements to 2 and exits;
                    // with 2 or 1 running, it restores the count and sleeps 100 ms.
                    if (Interlocked.Decrement(ref SocketDispatcher.workerCount) > 1)
                    {
                        break;
                    }
                    Interlocked.Increment(ref SocketDispatcher.workerCount);
                    Thread.Sleep(100);
                }
                else
                {
                    foreach (int current in list)
                    {
                        // A close failing with EINTR is re-queued for the next pass.
                        if (LibcApi.Close(current) == -1 && LibcApi.GetLastError() == ResultCode.EINTR)
                        {
                            lock (SocketDispatcher.syncRoot)
                            {
                                SocketDispatcher.pendingHandles.Add(current);
                            }
                        }
                    }
                }
            }
        }
    }
}
