/*
 * Hands out blocks of unmanaged memory sized by WindowsNative.GetHandleSize and typed as
 * NativeIo.OverlappedEx pointers. It reuses blocks from a concurrent stack before allocating new
 * ones with AllocHGlobal. Every new or returned block goes through WindowsNative.ClearHandle, and
 * returned blocks are kept for reuse rather than freed.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NativePlatform;

namespace Transport
{
	internal static class ConnectionPool
	{
		public unsafe static NativeIo.OverlappedEx* RentHandle()
		{
			if (handles.TryPop(out var result))
			{
				return (NativeIo.OverlappedEx*)(void*)result;
			}
			IntPtr intPtr = Marshal.AllocHGlobal(WindowsNative.GetHandleSize());
			WindowsNative.ClearHandle(intPtr, WindowsNative.GetHandleSize());
			return (NativeIo.OverlappedEx*)(void*)intPtr;
		}

		public unsafe static void ReturnHandle(NativeIo.OverlappedEx* handle)
		{
			WindowsNative.ClearHandle((IntPtr)handle, WindowsNative.GetHandleSize());
			handles.Push((IntPtr)handle);
		}

		private static ConcurrentStack<IntPtr> handles = new ConcurrentStack<IntPtr>();
	}
}
