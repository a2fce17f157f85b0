/*
 * Groups three native pointers: an SSL object and its read and write BIOs.
 */
using System;

namespace Transport
{
	internal class NativeSlot
	{
		internal IntPtr WriteBio;

		internal IntPtr ReadBio;

		internal IntPtr Ssl;
	}
}
