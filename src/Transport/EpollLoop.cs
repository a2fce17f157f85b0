/*
 * Waits for descriptor readiness on two epoll instances, one for reads and one for writes, each
 * served by its own background thread. SubmitIo stores an operation in a per-descriptor array and
 * arms a one-shot wait with a timeout. The event loop, the timeout or a replacing submission
 * completes the operation by swapping it out of the array, then queues its callback on
 * EpollThreadPool. Operations are recycled through a shared pool, and pendingCount tracks those
 * still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Codes;

namespace Transport
{
	internal static class EpollLoop
	{
		private static int readEpoll;

		private static int writeEpoll;

		/// <summary>
		/// Both masks are one-shot and edge-triggered, so each registration reports at most one
		/// event and SubmitIo must re-arm it before the next.
		/// </summary>
		private const LibcApi.EpollEvents ReadEvents = LibcApi.EpollEvents.In | LibcApi.EpollEvents.ReadHangup | LibcApi.EpollEvents.OneShot | LibcApi.EpollEvents.EdgeTriggered;

		private const LibcApi.EpollEvents WriteEvents = LibcApi.EpollEvents.Out | LibcApi.EpollEvents.ReadHangup | LibcApi.EpollEvents.OneShot | LibcApi.EpollEvents.EdgeTriggered;

		/// <summary>
		/// Indexed by descriptor; holds the single pending operation for that descriptor, swapped
		/// out atomically by whichever path completes it.
		/// </summary>
		private static readonly IoOperation[] readOperations;

		private static readonly IoOperation[] writeOperations;

		private static readonly ConcurrentQueue<IoOperation> operationPool;

		/// <summary>
		/// Raised in SubmitIo before registering; lowered on completion or when registration fails.
		/// </summary>
		private static volatile int pendingCount;

		static EpollLoop()
		{
			operationPool = new ConcurrentQueue<IoOperation>();
			readEpoll = LibcApi.EpollCreate(5120);
			writeEpoll = LibcApi.EpollCreate(5120);
			// 0 is rejected along with negative values, because 0 also marks a closed loop in
			// ShutdownLoops.
			if (readEpoll < 1 || writeEpoll < 1)
			{
				throw new Exception("create epoll error!");
			}
			// Array length is clamped to 1024..65535; with 20000, SubmitIo accepts slots 1 through
			// 19999.
			int num = 20000;
			if (num > 65535)
			{
				num = 65535;
			}
			if (num < 1024)
			{
				num = 1024;
			}
			readOperations = new IoOperation[num];
			writeOperations = new IoOperation[num];
			Thread thread = new Thread(RunLoop)
			{
				IsBackground = true,
				Priority = ThreadPriority.AboveNormal
			};
			thread.Start(0);
			Thread thread2 = new Thread(RunLoop)
			{
				IsBackground = true,
				Priority = ThreadPriority.AboveNormal
			};
			thread2.Start(1);
		}

		private unsafe static void RunLoop(object loopIndex)
		{
			// Argument 0 runs the read loop and 1 the write loop, each with its own epoll
			// descriptor and completion method.
			bool isWriteLoop = (int)loopIndex == 1;
			LibcApi.EpollEvent* events = stackalloc LibcApi.EpollEvent[256];
			int epoll = (isWriteLoop ? writeEpoll : readEpoll);
			Action<int, IoResult> complete = (isWriteLoop ? new Action<int, IoResult>(CompleteWrite) : new Action<int, IoResult>(CompleteRead));
			while (epoll != 0)
			{
				int count = LibcApi.EpollWait(epoll, events, 256, -1);
				if (count == -1)
				{
					if (epoll == 0)
					{
						break;
					}
					ResultCode code = LibcApi.GetLastError();
					// EINTR and 0 retry after 1 ms, EBADF ends the thread, and any other error
					// retries after 100 ms.
					if (ResultCode.EINTR == code || code == 0)
					{
						Thread.Sleep(1);
					}
					else
					{
						if (ResultCode.EBADF == code)
						{
							break;
						}
						Thread.Sleep(100);
					}
				}
				else
				{
					if (count == 0)
					{
						continue;
					}
					for (int i = 0; i < count; i++)
					{
						LibcApi.EpollEvents flags = events[i].Events;
						int fd = events[i].Data.Fd;
						// Flags are compared as a whole. Only exactly In, or In with ReadHangup,
						// counts as readable, and only exactly Out as writable. Any other
						// combination, such as Out with ReadHangup or an error bit, completes as
						// Failed.
						switch (flags)
						{
						case LibcApi.EpollEvents.In:
						case LibcApi.EpollEvents.In | LibcApi.EpollEvents.ReadHangup:
							complete(fd, IoResult.Readable);
							break;
						case LibcApi.EpollEvents.Out:
							complete(fd, IoResult.Writable);
							break;
						default:
							complete(fd, IoResult.Failed);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Arms a one-shot wait on descriptor slot for kind and returns true once registered; the
		/// callback later gets the outcome and state on a pool thread. Returns false for slot 0, a
		/// slot past the array, a kind other than Readable or Writable, or a failed registration.
		/// </summary>
		internal unsafe static bool SubmitIo(int slot, IoResult kind, Action<IoResult, object> callback, object state = null)
		{
			if (slot == 0 || slot >= readOperations.Length)
			{
				return false;
			}
			IoOperation val;
			if (!operationPool.TryDequeue(out val))
			{
				val = new IoOperation(kind);
			}
			val.kind = kind;
			val.callback = callback;
			val.slot = slot;
			val.state = state;
			IoOperation[] array = ((kind == IoResult.Readable) ? readOperations : writeOperations);
			int epoll = ((kind == IoResult.Readable) ? readEpoll : writeEpoll);
			// An operation already waiting on this slot has its epoll entry removed and is
			// completed as Failed, so its callback still runs before the new operation takes the
			// slot.
			if (Interlocked.CompareExchange(ref array[slot], val, null) != null)
			{
				LibcApi.EpollControl(epoll, LibcApi.EpollOp.Delete, slot, null);
				if (kind == IoResult.Readable)
				{
					CompleteRead(slot, IoResult.Failed);
				}
				else
				{
					CompleteWrite(slot, IoResult.Failed);
				}
				array[slot] = val;
			}
			LibcApi.EpollEvent ev = default(LibcApi.EpollEvent);
			ev.Data.Fd = slot;
			if (kind == IoResult.Readable)
			{
				ev.Events = ReadEvents;
			}
			else
			{
				if (kind != IoResult.Writable)
				{
					IoOperation obj = Interlocked.Exchange(ref array[slot], null);
					if (obj != null)
					{
						obj.state = null;
						obj.callback = null;
						operationPool.Enqueue(obj);
					}
					return false;
				}
				ev.Events = WriteEvents;
			}
			// The timeout runs IoOperation.Run after 30 TimeoutScheduler units unless a completion
			// cancels it first.
			val.timer = TimeoutScheduler.Schedule(val.Run, 30);
			Interlocked.Increment(ref pendingCount);
			while (true)
			{
				// Modify re-arms a descriptor still registered but disarmed after a one-shot
				// event. ENOENT, or 0, means the descriptor is not registered yet, so Add is tried
				// instead. EINTR and EAGAIN repeat either call.
				if (LibcApi.EpollControl(epoll, LibcApi.EpollOp.Modify, slot, &ev) == 0)
				{
					return true;
				}
				ResultCode code = LibcApi.GetLastError();
				if (ResultCode.EINTR == code || ResultCode.EAGAIN == code)
				{
					continue;
				}
				if (ResultCode.ENOENT != code && code != 0)
				{
					break;
				}
				while (true)
				{
					if (LibcApi.EpollControl(epoll, LibcApi.EpollOp.Add, slot, &ev) == 0)
					{
						return true;
					}
					code = LibcApi.GetLastError();
					if (ResultCode.EINTR != code && ResultCode.EAGAIN != code)
					{
						break;
					}
				}
				break;
			}
			// On any other error, the timer is cancelled, the slot cleared, the operation recycled
			// and the count undone.
			TimeoutScheduler.Cancel(val.timer, val.Run);
			Interlocked.Exchange(ref array[slot], null);
			val.state = null;
			val.callback = null;
			operationPool.Enqueue(val);
			Interlocked.Decrement(ref pendingCount);
			return false;
		}

		/// <summary>
		/// Drops both pending operations on slot without running their callbacks, cancelling their
		/// timers and epoll entries, then passes the slot to SocketDispatcher.Register. Slots below
		/// 3 are ignored.
		/// </summary>
		internal unsafe static void CancelSlot(int slot)
		{
			if (slot >= 3)
			{
				IoOperation val = Interlocked.Exchange(ref readOperations[slot], null);
				if (val != null)
				{
					TimeoutScheduler.Cancel(val.timer, val.Run);
					LibcApi.EpollControl(readEpoll, LibcApi.EpollOp.Delete, slot, null);
				}
				val = Interlocked.Exchange(ref writeOperations[slot], null);
				if (val != null)
				{
					TimeoutScheduler.Cancel(val.timer, val.Run);
					LibcApi.EpollControl(writeEpoll, LibcApi.EpollOp.Delete, slot, null);
				}
				SocketDispatcher.Register(slot);
			}
		}

		/// <summary>
		/// Closes both epoll descriptors and sets them to 0; a second call does nothing.
		/// </summary>
		internal static void ShutdownLoops()
		{
			if (readEpoll != 0 || writeEpoll != 0)
			{
				if (readEpoll != 0)
				{
					LibcApi.Close(readEpoll);
				}
				if (writeEpoll != 0)
				{
					LibcApi.Close(writeEpoll);
				}
				readEpoll = 0;
				writeEpoll = 0;
			}
		}

		/// <summary>
		/// Exchange makes completion single-shot: of the event loop, the timeout and a replacing
		/// SubmitIo, only the first caller finds the operation, and the others see null and return.
		/// </summary>
		private static void CompleteRead(int slot, IoResult result)
		{
			IoOperation operation = Interlocked.Exchange(ref readOperations[slot], null);
			if (operation != null)
			{
				TimeoutScheduler.Cancel(operation.timer, operation.Run);
				Interlocked.Decrement(ref pendingCount);
				operation.result = result;
				EpollThreadPool.QueueWorkItem(new WaitCallback(InvokeCallback), operation);
			}
		}

		private static void CompleteWrite(int slot, IoResult result)
		{
			IoOperation operation = Interlocked.Exchange(ref writeOperations[slot], null);
			if (operation != null)
			{
				TimeoutScheduler.Cancel(operation.timer, operation.Run);
				Interlocked.Decrement(ref pendingCount);
				operation.result = result;
				EpollThreadPool.QueueWorkItem(new WaitCallback(InvokeCallback), operation);
			}
		}

		/// <summary>
		/// Runs on EpollThreadPool and swallows callback exceptions. Afterwards the operation is
		/// reset and pooled, unless the pool already holds as many operations as the array length.
		/// </summary>
		private static void InvokeCallback(object item)
		{
			if (!(item is IoOperation operation) || operation.callback == null)
			{
				return;
			}
			try
			{
				operation.callback(operation.result, operation.state);
			}
			catch (ThreadAbortException)
			{
				Thread.ResetAbort();
			}
			catch (Exception)
			{
			}
			finally
			{
				operation.slot = 0;
				operation.result = IoResult.None;
				operation.callback = null;
				operation.state = null;
				if (operationPool.Count < readOperations.Length)
				{
					operationPool.Enqueue(operation);
				}
			}
		}

		private sealed class IoOperation
		{
			public int slot;

			public Action<IoResult, object> callback;

			public object state;

			internal int timer;

			public IoResult result = IoResult.Failed;

			internal IoResult kind = IoResult.Readable;

			public IoOperation(IoResult kind)
			{
				this.kind = kind;
			}

			/// <summary>
			/// Timeout path: removes the descriptor from epoll and completes with None. Callbacks
			/// thus see None for a timeout, Failed for errors, and Readable or Writable for
			/// readiness.
			/// </summary>
			internal unsafe void Run()
			{
				result = IoResult.None;
				if (kind == IoResult.Readable)
				{
					LibcApi.EpollControl(readEpoll, LibcApi.EpollOp.Delete, slot, null);
					CompleteRead(slot, IoResult.None);
					return;
				}
				LibcApi.EpollControl(writeEpoll, LibcApi.EpollOp.Delete, slot, null);
				CompleteWrite(slot, IoResult.None);
			}
		}

		/// <summary>
		/// Readable and Writable also serve as the kind passed to SubmitIo.
		/// </summary>
		internal enum IoResult : short
		{
			Failed = -1,
			None = 0,
			Readable = 1,
			Writable = 2
		}
	}
}
