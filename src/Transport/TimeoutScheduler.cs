using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Transport
{
	/// <summary>
	/// Runs an action once after a number of seconds unless it is cancelled first. Cancel matches
	/// the action by Equals, so a new delegate for the same method and target cancels it.
	/// </summary>
	internal static class TimeoutScheduler
	{
		private static int lastId;

		private static readonly ConcurrentDictionary<int, Entry> entries = new ConcurrentDictionary<int, Entry>();

		public static int Schedule(Action action, int seconds)
		{
			int id = Interlocked.Increment(ref lastId);
			Entry entry = new Entry
			{
				Action = action
			};
			entries[id] = entry;
			entry.Timer = new Timer(Fire, id, seconds * 1000, Timeout.Infinite);
			return id;
		}

		public static void Cancel(int id, Action action)
		{
			Entry entry;
			if (entries.TryGetValue(id, out entry) && entry.Action.Equals(action) && entries.TryRemove(id, out entry))
			{
				entry.Timer?.Dispose();
			}
		}

		private static void Fire(object state)
		{
			Entry entry;
			if (entries.TryRemove((int)state, out entry))
			{
				entry.Timer?.Dispose();
				entry.Action();
			}
		}

		private sealed class Entry
		{
			public Action Action;

			public Timer Timer;
		}
	}
}
