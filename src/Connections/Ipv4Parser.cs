namespace Connections
{
    using System;
    using System.Net;

    /// <summary>
    /// IPv4 addresses as uints in network byte order, as they lie in memory: 16777343 is
    /// "127.0.0.1" and 0 is "0.0.0.0".
    /// </summary>
    internal static class Ipv4Parser
    {
        public static string ToAddressString(uint address)
        {
            return new IPAddress(BitConverter.GetBytes(address)).ToString();
        }

        public static uint Parse(string address)
        {
            return BitConverter.ToUInt32(IPAddress.Parse(address).GetAddressBytes(), 0);
        }

        public static ushort HostToNetworkOrder(ushort value)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)value);
        }

        public static ushort NetworkToHostOrder(ushort value)
        {
            return (ushort)IPAddress.NetworkToHostOrder((short)value);
        }
    }
}
