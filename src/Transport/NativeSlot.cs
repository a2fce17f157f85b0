using System;

namespace Transport
{
	internal class NativeSlot
	{
		internal IntPtr Handle;

		internal IntPtr Context;

		internal IntPtr Buffer;
	}
}
