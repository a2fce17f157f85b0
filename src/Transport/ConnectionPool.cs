using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NativePlatform;

namespace Transport
{
	internal static class ConnectionPool
	{
		public unsafe static WindowsNative.NativeHandle* RentHandle()
		{
			if (handles.TryPop(out var result))
			{
				return (WindowsNative.NativeHandle*)(void*)result;
			}
			IntPtr intPtr = Marshal.AllocHGlobal(WindowsNative.GetHandleSize());
			WindowsNative.ClearHandle(intPtr, WindowsNative.GetHandleSize());
			return (WindowsNative.NativeHandle*)(void*)intPtr;
		}

		public unsafe static void ReturnHandle(WindowsNative.NativeHandle* handle)
		{
			WindowsNative.ClearHandle((IntPtr)handle, WindowsNative.GetHandleSize());
			handles.Push((IntPtr)handle);
		}

		private static ConcurrentStack<IntPtr> handles = new ConcurrentStack<IntPtr>();
	}
}
