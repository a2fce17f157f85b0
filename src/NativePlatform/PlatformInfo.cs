/*
 * Detects the operating system and mirrors an IPv4 socket address for the libc calls in LibcApi.
 * IsWindows maps Environment.OSVersion.Platform to a bool, while IsDarwin calls uname into a stack
 * buffer and compares the first string in it. SockAddrIn keeps family, port and address in the
 * field order the socket functions read and write.
 */
using System;
using System.Runtime.InteropServices;
using Connections;

namespace NativePlatform
{
    static class PlatformInfo
    {
        public const string LibcName = "libc.so.6";
        public const string DlName = "libdl";

        #region uname
        /// <summary>
        /// data by sysname，nodename，release，version，machine
        /// </summary>
        [DllImport(LibcName)]
        unsafe static extern int uname(byte* data);
        #endregion

        #region platform
        /// <summary>
        /// is windows
        /// </summary>
        public static bool IsWindows()
        {
            // Unix, MacOSX and the value 128 count as not Windows; any other platform value counts
            // as Windows.
            var platform = (int)Environment.OSVersion.Platform;
            return platform switch
            {
                (int)PlatformID.Unix or (int)PlatformID.MacOSX or 128 => false,

                _ => true
            };
        }

        /// <summary>
        /// is mac os
        /// </summary>
        public static bool IsDarwin() => string.Equals(sysname, "Darwin", StringComparison.Ordinal);

        /// <summary>
        /// Any exception from the call, such as when libc.so.6 can't be loaded, gives an empty
        /// string, so IsDarwin returns false.
        /// </summary>
        static unsafe string sysname
        {
            get
            {
                var data = stackalloc byte[512];
                try
                {
                    if (uname(data) != 0) return string.Empty;

                    // Reads up to the first zero byte, which yields only the first field, sysname.
                    return Marshal.PtrToStringAnsi((IntPtr)data);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        #endregion

        #region IPEndPoint
        /// <summary>
        /// 16 bytes: family, port and address take 2 + 2 + 4 bytes, then 8 bytes of zero padding.
        /// </summary>
        internal struct SockAddrIn
        {
            readonly short sin_family;
            readonly ushort sin_port;
            readonly uint sin_addr;
            readonly long __pad;

            internal unsafe SockAddrIn(string ip, ushort port)
            {
                if (!System.Net.IPAddress.TryParse(ip, out var _ip)) throw new ArgumentException(nameof(ip));

                __pad = 0;
                // 2 is AF_INET.
                sin_family = 2;

                fixed (byte* p = _ip.GetAddressBytes())
                {
                    // The address bytes are copied as they are, so they stay in network order
                    // inside the uint.
                    sin_addr = *(uint*)p;
                }

                sin_port = Ipv4Parser.HostToNetworkOrder(port);
            }

            internal SockAddrIn(uint ip, ushort port)
            {
                __pad = 0;
                sin_family = 2;
                sin_addr = ip;
                sin_port = Ipv4Parser.HostToNetworkOrder(port);
            }

            internal ushort GetPort() => Ipv4Parser.NetworkToHostOrder(sin_port);

            internal uint GetAddress() => sin_addr;

            internal unsafe int SizeOf() => sizeof(SockAddrIn);
        }
        #endregion
    }
}
