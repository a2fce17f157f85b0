using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NativePlatform
{
    /// <summary>
    /// kernel32 declarations for Windows: loading a library, files, and the size of the
    /// structures that ConnectionPool rents (NativeIo.OverlappedEx).
    /// </summary>
    internal static class WindowsNative
    {
        const string Kernel32 = "kernel32.dll";

        /// <summary>
        /// HMODULE LoadLibraryW(LPCWSTR lpLibFileName);
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// FARPROC GetProcAddress(HMODULE hModule, LPCSTR lpProcName);
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr module, string procName);

        /// <summary>
        /// HANDLE CreateFileW(LPCWSTR lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode,
        /// LPSECURITY_ATTRIBUTES lpSecurityAttributes, DWORD dwCreationDisposition,
        /// DWORD dwFlagsAndAttributes, HANDLE hTemplateFile); INVALID_HANDLE_VALUE (-1) on failure.
        /// </summary>
        [DllImport(Kernel32, EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(string fileName, FileAccessRights access, FileShare share, IntPtr securityAttributes,
            CreationDisposition disposition, int flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// BOOL CloseHandle(HANDLE hObject);
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        public static unsafe int GetHandleSize()
        {
            return sizeof(NativeIo.OverlappedEx);
        }

        public static unsafe void ClearHandle(IntPtr handle, int size)
        {
            new Span<byte>((void*)handle, size).Clear();
        }

        [Flags]
        internal enum FileAccessRights : uint
        {
            GenericRead = 0x80000000u,
        }

        internal enum CreationDisposition : uint
        {
            OpenExisting = 3,
        }
    }
}
