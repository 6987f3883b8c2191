/*
 * Two helpers. One strips everything from the last ':' in a connection's address. The other turns
 * the first four bytes of a new random GUID into an IntPtr.
 */
using Network;
using System;

namespace NostalgiaRust.Extensions
{
    internal static class ConnectionEx
    {
        public static string IPAddressWithoutPort(this Connection connection)
        {
            int portSeparator = connection.ipaddress.LastIndexOf(':');
            return (portSeparator != -1) ? connection.ipaddress.Substring(0, portSeparator) : connection.ipaddress;
        }

        public static IntPtr GenerateGUID()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            uint firstPart = BitConverter.ToUInt32(bytes, 0);
            return (IntPtr)firstPart;
        }
    }
}
