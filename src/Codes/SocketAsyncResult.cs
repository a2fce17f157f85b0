using System;
using System.Threading;

namespace Codes
{
	/// <summary>
	/// The IAsyncResult of one read or write on a connection stream. Result is the byte count the
	/// transport gave; a failed write is an error, and an operation that could not start because
	/// the connection was already closed is aborted.
	/// </summary>
	public sealed class SocketAsyncResult : IAsyncResult
	{
		private readonly AsyncCallback callback;

		private ManualResetEvent waitHandle;

		private volatile bool completed;

		private bool failed;

		private bool aborted;

		public SocketAsyncResult(AsyncCallback callback, object state)
		{
			this.callback = callback;
			this.AsyncState = state;
		}

		public object AsyncState { get; private set; }

		public bool CompletedSynchronously { get; private set; }

		public bool IsCompleted
		{
			get
			{
				return this.completed;
			}
		}

		public int Result { get; private set; }

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				lock (this)
				{
					if (this.waitHandle == null)
					{
						this.waitHandle = new ManualResetEvent(this.completed);
					}
					return this.waitHandle;
				}
			}
		}

		public bool HasError()
		{
			return this.failed;
		}

		public bool IsAborted()
		{
			return this.aborted;
		}

		internal void Complete(int result, bool failed, bool aborted, bool synchronously)
		{
			this.Result = result;
			this.failed = failed;
			this.aborted = aborted;
			this.CompletedSynchronously = synchronously;
			lock (this)
			{
				this.completed = true;
				this.waitHandle?.Set();
			}
			this.callback?.Invoke(this);
		}

		/// <summary>
		/// Blocks until the operation has completed.
		/// </summary>
		internal void Wait()
		{
			if (!this.completed)
			{
				this.AsyncWaitHandle.WaitOne();
			}
		}
	}
}
