using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativePlatform
{
    /// <summary>
    /// Windows completion-port interop: the thread-pool completion binding and the structures that
    /// every overlapped socket call of IocpEngine carries.
    /// </summary>
    internal static unsafe class NativeIo
    {
        /// <summary>
        /// VOID CALLBACK FileIOCompletionRoutine(DWORD dwErrorCode, DWORD dwNumberOfBytesTransfered,
        /// LPOVERLAPPED lpOverlapped); context is the OverlappedEx that the call was given.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate void CompletionCallback(int errorCode, int bytes, IntPtr context);

        /// <summary>
        /// BOOL BindIoCompletionCallback(HANDLE FileHandle, LPOVERLAPPED_COMPLETION_ROUTINE Function,
        /// ULONG Flags); Flags is reserved and must be zero.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "BindIoCompletionCallback", SetLastError = true)]
        internal static extern bool BindCompletionCallback(IntPtr handle, CompletionCallback callback, UIntPtr flags);

        internal enum Operation : int
        {
            None = 0,
            Accept = 1,
            Reuse = 2,
            Receive = 3,
            Send = 4,
            TransmitFile = 5,
            Close = 6,
            Release = 7,
        }

        /// <summary>
        /// OVERLAPPED: Internal, InternalHigh, the Offset/OffsetHigh pair that shares its place
        /// with Pointer, and hEvent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Overlapped
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public uint Offset;
            public uint OffsetHigh;
            public IntPtr EventHandle;

            public void* Pointer
            {
                get { return (void*)Unsafe.As<uint, IntPtr>(ref this.Offset); }
                set { Unsafe.As<uint, IntPtr>(ref this.Offset) = (IntPtr)value; }
            }
        }

        /// <summary>
        /// The file offset that TransmitFile takes from the OVERLAPPED.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TransferState
        {
            public int FileOffset;
        }

        /// <summary>
        /// One listening socket, with the number of its AcceptEx calls still outstanding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ListenerState
        {
            public IntPtr Socket;
            public int AcceptCount;
            public int CallbackIndex;
            public bool Secure;
        }

        /// <summary>
        /// Begins with the OVERLAPPED that completions hand back, so a completion's pointer is the
        /// OverlappedEx itself. Lives in unmanaged memory rented from ConnectionPool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct OverlappedEx
        {
            public Overlapped Overlapped;
            public Operation Operation;
            public int OperationId;
            public IntPtr Socket;
            public ListenerState* Listener;
            /// <summary>
            /// AcceptEx writes the local and remote address here, each sockaddr_in plus 16 bytes.
            /// </summary>
            public fixed byte Addresses[AddressLength * 2];

            public const int AddressLength = 16 + 16;

            /// <summary>
            /// Stored in Overlapped.Offset, where TransmitFile reads the file offset.
            /// </summary>
            [UnscopedRef]
            public ref TransferState State
            {
                get { return ref Unsafe.As<uint, TransferState>(ref this.Overlapped.Offset); }
            }
        }
    }
}
