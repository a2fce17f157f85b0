/*
 * Runs queued callbacks on its own background threads, guarding a FIFO queue with a mutex and
 * condition variable created through LibcApi in unmanaged memory. QueueWorkItem enqueues under the
 * lock, may start a worker when none is idle, then wakes one. Each WorkerLoop waits while the
 * queue is empty, takes one item and runs it outside the lock. Counters are shared through
 * Interlocked so IsStalled can read them without locking, and the broadcast from Shutdown lets the
 * last exiting worker destroy the native objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Codes;
using Connections;

namespace Transport
{
    internal static class EpollThreadPool
    {
        /// <summary>
        /// Live worker threads; raised by QueueWorkItem when it starts one and lowered as each
        /// WorkerLoop exits.
        /// </summary>
        private static int threadCount;

        /// <summary>
        /// Workers currently blocked in CondWait; zero tells QueueWorkItem that no one is available
        /// to take new work.
        /// </summary>
        private static int idleCount;

        private static readonly Queue<WorkItem> workQueue;

        private static int queuedCount;

        private static readonly int minThreads;

        private static readonly int maxThreads;

        private static long lastSpawnTime;

        private static readonly IntPtr mutex;

        private static readonly IntPtr condition;

        private static volatile bool stopped;

        private static long lastWorkTime;

        /// <summary>
        /// Set while QueueWorkItem waits for the mutex and zero otherwise; IsStalled treats a long
        /// wait as a stall.
        /// </summary>
        private static long lockWaitStart;

        static EpollThreadPool()
        {
            EpollThreadPool.workQueue = new Queue<WorkItem>(3000);
            EpollThreadPool.minThreads = 2;
            EpollThreadPool.maxThreads = 16;
            EpollThreadPool.lastSpawnTime = EpollThreadPool.CurrentTime;
            EpollThreadPool.mutex = IntPtr.Zero;
            EpollThreadPool.condition = IntPtr.Zero;
            EpollThreadPool.lastWorkTime = TickClock.GetTicks();
            EpollThreadPool.lockWaitStart = 0L;
            // Worked example: 4 processors give 5 minimum and 10 maximum threads; 1 processor
            // gives 2 and 4; 64 processors are capped at 6 and 32.
            int minimum = Environment.ProcessorCount + 1;
            EpollThreadPool.minThreads = ((minimum > 2) ? minimum : 2);
            if (EpollThreadPool.minThreads > 6)
            {
                EpollThreadPool.minThreads = 6;
            }
            int maximum = Environment.ProcessorCount * 2 + 2;
            if (maximum < 4)
            {
                maximum = 4;
            }
            if (maximum > 32)
            {
                maximum = 32;
            }
            EpollThreadPool.maxThreads = maximum;
            EpollThreadPool.mutex = System.Runtime.InteropServices.Marshal.AllocHGlobal(LibcApi.MutexBuffer.SizeOf() * 2);
            EpollThreadPool.condition = System.Runtime.InteropServices.Marshal.AllocHGlobal(LibcApi.CondBuffer.SizeOf() * 2);
            int mutexResult = LibcApi.MutexInit(EpollThreadPool.mutex);
            int conditionResult = LibcApi.CondInit(EpollThreadPool.condition);
            if (mutexResult != 0 || conditionResult != 0)
            {
                throw new Exception("Initial EpollThreadPool Error.");
            }
            AppDomain.CurrentDomain.DomainUnload += EpollThreadPool.OnDomainUnload;
        }

        private static void OnDomainUnload(object sender, EventArgs e)
        {
            if (EpollThreadPool.stopped)
            {
                return;
            }
            EpollThreadPool.stopped = true;
            if (EpollThreadPool.condition != IntPtr.Zero)
            {
                // The broadcast wakes every waiting worker, so each sees stopped and exits. The
                // woken workers still relock the mutex, so the last one to exit destroys both.
                LibcApi.CondBroadcast(EpollThreadPool.condition);
            }
        }

        public static void Shutdown()
        {
            EpollThreadPool.OnDomainUnload(null, null);
        }

        /// <summary>
        /// Worked example: with maxThreads 10, all 10 workers busy, work still queued and the last
        /// callback finished 20000 ticks ago, the result is true. One idle worker or any spare
        /// thread slot makes it false, and so does a mutex wait that has lasted 50000 ticks or
        /// less.
        /// </summary>
        internal static bool IsStalled()
        {
            long waitStart = Interlocked.Read(ref EpollThreadPool.lockWaitStart);
            if (waitStart > 0L && TickClock.GetTicks() - waitStart > 50000L)
            {
                return true;
            }
            // CompareExchange with comparand -1 and value 0 serves as an atomic read here; it
            // writes only if the counter is -1.
            if (Interlocked.CompareExchange(ref EpollThreadPool.queuedCount, 0, -1) < 1)
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref EpollThreadPool.idleCount, 0, -1) > 0)
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref EpollThreadPool.threadCount, 0, -1) < EpollThreadPool.maxThreads)
            {
                return false;
            }
            if (TickClock.GetTicks() - EpollThreadPool.lastWorkTime < 15000L)
            {
                return false;
            }
            return true;
        }

        public static void QueueWorkItem(WaitCallback callback, object state)
        {
            // A null callback, or one queued after Shutdown, is dropped without error.
            if (callback == null || EpollThreadPool.stopped)
            {
                return;
            }
            // Records when the wait for the mutex began, but only if no other waiter has already
            // set it; the value is cleared once the lock is held or refused.
            Interlocked.CompareExchange(ref EpollThreadPool.lockWaitStart, TickClock.GetTicks(), 0L);
            int lockResult = LibcApi.MutexLock(EpollThreadPool.mutex);
            Interlocked.Exchange(ref EpollThreadPool.lockWaitStart, 0L);
            // If locking fails, the item is dropped silently.
            if (lockResult != 0)
            {
                return;
            }
            try
            {
                WorkItem item = new WorkItem();
                item.Callback = callback;
                item.State = state;
                EpollThreadPool.Enqueue(item);
                // A new worker is considered only when none is idle; growth is limited to
                // maxThreads and, beyond 2 threads, to one start per 400 ticks.
                if (Interlocked.CompareExchange(ref EpollThreadPool.idleCount, 0, -1) <= 0)
                {
                    int threads = Interlocked.CompareExchange(ref EpollThreadPool.threadCount, 0, -1);
                    if (threads < EpollThreadPool.maxThreads)
                    {
                        long now = EpollThreadPool.CurrentTime;
                        if (now - EpollThreadPool.lastSpawnTime >= 400L || threads <= 2)
                        {
                            new Thread(new ThreadStart(EpollThreadPool.WorkerLoop))
                            {
                                IsBackground = true,
                                Priority = ThreadPriority.AboveNormal
                            }.Start();
                            EpollThreadPool.lastSpawnTime = now;
                            Interlocked.Increment(ref EpollThreadPool.threadCount);
                        }
                    }
                }
            }
            finally
            {
                LibcApi.MutexUnlock(EpollThreadPool.mutex);
                // The signal is sent after unlocking, so a woken worker does not immediately block
                // on the mutex the caller still holds.
                EpollThreadPool.SignalWorker();
            }
        }

        private static void Enqueue(WorkItem item)
        {
            EpollThreadPool.workQueue.Enqueue(item);
            Interlocked.Increment(ref EpollThreadPool.queuedCount);
        }

        private static WorkItem Dequeue()
        {
            if (Interlocked.CompareExchange(ref EpollThreadPool.queuedCount, 0, -1) < 1)
            {
                return null;
            }
            Interlocked.Decrement(ref EpollThreadPool.queuedCount);
            return EpollThreadPool.workQueue.Dequeue();
        }

        private static void WorkerLoop()
        {
            while (!EpollThreadPool.stopped)
            {
                int lockResult = LibcApi.MutexLock(EpollThreadPool.mutex);
                if (lockResult != 0)
                {
                    break;
                }
                // A worker waits only when the queue looks empty; CondWait releases the mutex
                // while waiting and holds it again on return.
                if (Interlocked.CompareExchange(ref EpollThreadPool.queuedCount, 0, -1) < 1)
                {
                    Interlocked.Increment(ref EpollThreadPool.idleCount);
                    LibcApi.CondWait(EpollThreadPool.condition, EpollThreadPool.mutex);
                    Interlocked.Decrement(ref EpollThreadPool.idleCount);
                    if (EpollThreadPool.stopped)
                    {
                        LibcApi.MutexUnlock(EpollThreadPool.mutex);
                        break;
                    }
                }
                WorkItem item = EpollThreadPool.Dequeue();
                LibcApi.MutexUnlock(EpollThreadPool.mutex);
                if (item != null)
                {
                    if (EpollThreadPool.stopped)
                    {
                        break;
                    }
                    // Before running its callback, the worker wakes another idle worker if more
                    // items are queued, so a burst is spread across threads.
                    EpollThreadPool.SignalWorker();
                    try
                    {
                        item.Callback(item.State);
                        // continue skips the retirement check, so a worker that just ran a
                        // callback never retires on that pass; an exception from the callback is
                        // swallowed and the loop also continues.
                        continue;
                    }
                    catch (ThreadAbortException)
                    {
                        Thread.ResetAbort();
                        break;
                    }
                    catch
                    {
                        continue;
                    }
                    finally
                    {
                        EpollThreadPool.lastWorkTime = TickClock.GetTicks();
                    }
                }
                // Reached only when no item was obtained. A worker above minThreads retires, and
                // stamping lastSpawnTime spaces the next start (above 2 threads) by 400 ticks.
                if (Interlocked.CompareExchange(ref EpollThreadPool.threadCount, 0, -1) > EpollThreadPool.minThreads)
                {
                    EpollThreadPool.lastSpawnTime = EpollThreadPool.CurrentTime;
                    break;
                }
            }
            // Only the worker that drops threadCount to zero while stopped is set destroys the
            // condition and mutex.
            if (Interlocked.Decrement(ref EpollThreadPool.threadCount) == 0 && EpollThreadPool.stopped)
            {
                LibcApi.CondDestroy(EpollThreadPool.condition);
                LibcApi.MutexDestroy(EpollThreadPool.mutex);
            }
        }

        /// <summary>
        /// Signals a single waiting worker, and only when work is queued and a worker is idle, so
        /// no wakeup is spent with nothing to take.
        /// </summary>
        private static void SignalWorker()
        {
            if (Interlocked.CompareExchange(ref EpollThreadPool.queuedCount, 0, -1) < 1)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref EpollThreadPool.idleCount, 0, -1) < 1)
            {
                return;
            }
            LibcApi.CondSignal(EpollThreadPool.condition);
        }

        private static long CurrentTime
        {
            get
            {
                return TickClock.GetTicks();
            }
        }

        private sealed class WorkItem
        {
            public WaitCallback Callback;

            public object State;
        }
    }
}
