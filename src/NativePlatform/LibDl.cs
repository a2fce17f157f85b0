using System;
using System.Runtime.InteropServices;

namespace NativePlatform
{
    /// <summary>
    /// A thin wrapper over the dynamic loader, used to resolve libc symbols at runtime.
    /// </summary>
    internal static class LibDl
    {
        /// <summary>
        /// The versioned name: glibc 2.34 and later ship libdl.so.2 without the "libdl.so" link.
        /// </summary>
        const string id = "libdl.so.2";
        /// <summary>
        /// RTLD_NOW resolves all of the library's symbols when it is opened, so a broken dependency
        /// fails at load time rather than on a later call.
        /// </summary>
        const int RTLD_NOW = 2;

        #region native
        /// <summary>
        /// void *dlopen(const char *filename, int flag);
        /// </summary>
        [DllImport(id, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern nint dlopen([MarshalAs(UnmanagedType.LPStr)] string filename, int flag);

        /// <summary>
        /// void *dlsym(void *handle, const char *symbol);
        /// </summary>
        [DllImport(id, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern nint dlsym(nint handle, string symbol);

        /// <summary>
        /// int dlclose(void *handle);
        /// </summary>
        [DllImport(id, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern int dlclose(nint handle);

        /// <summary>
        /// char *dlerror(void);
        /// </summary>
        [DllImport(id, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static extern nint dlerror();
        #endregion

        #region api
        /// <summary>
        /// void *dlopen(const char *filename, int flag);
        /// </summary>
        public static nint Open(string filename) => dlopen(filename, RTLD_NOW);

        /// <summary>
        /// int dlclose(void *handle);
        /// </summary>
        public static bool TryClose(nint handle) => dlclose(handle) == 0;

        /// <summary>
        /// void *dlsym(void *handle, const char *symbol);
        /// </summary>
        public static nint Lookup(nint handle, string symbol)
        {
            // Clears any pending error first. dlsym can return null for a symbol that exists, so
            // only a new dlerror result after the call signals a failed lookup.
            dlerror();
            var result = dlsym(handle, symbol);
            if (dlerror() != IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            return result;
        }
        #endregion
    }
}
