// Stand-in for the game's network layer, as the game server's end sees it: there is no socket,
// a sent packet is printed with its type and bytes in hex, and a disconnect prints its reason.
using System;
using System.IO;
using UnityEngine;

namespace Network
{
    public enum Priority
    {
        Immediate,
        Normal
    }

    public class Connection
    {
        public string ipaddress;
    }

    public struct SendInfo
    {
        public Connection connection;
        public Priority priority;

        public SendInfo(Connection connection)
        {
            this.connection = connection;
            priority = Priority.Normal;
        }
    }

    public static class Net
    {
        public static Client cl = new();
    }

    public class Client
    {
        public Connection connection;
        public readonly NetWrite write;

        public Client() => write = new NetWrite(this);

        public void Disconnect(string reason)
        {
            Debug.Log($"Disconnected: {reason}");
            connection = null;
        }
    }

    public class Message
    {
        public enum Type : byte
        {
            EACData = 1,
            GiveUserInformation = 2
        }

        public NetRead read;
        public Client peer;
    }

    public class NetRead
    {
        private readonly BinaryReader reader;

        public NetRead(byte[] data) => reader = new BinaryReader(new MemoryStream(data));

        /// <summary>A 32-bit length, then that many bytes.</summary>
        public MemoryStream MemoryStreamWithSize()
        {
            var stream = new MemoryStream();
            stream.Write(reader.ReadBytes((int)reader.ReadUInt32()));
            stream.Position = 0;
            return stream;
        }
    }

    /// <summary>Strings are written as BinaryWriter writes them, byte arrays after a 32-bit length.</summary>
    public class NetWrite
    {
        private readonly Client client;
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public NetWrite(Client client)
        {
            this.client = client;
            writer = new BinaryWriter(stream);
        }

        /// <summary>Begins a packet; false while not connected.</summary>
        public bool Start()
        {
            stream.SetLength(0);
            return client.connection != null;
        }

        public void PacketID(Message.Type id) => writer.Write((byte)id);
        public void UInt8(byte value) => writer.Write(value);
        public void UInt32(uint value) => writer.Write(value);
        public void UInt64(ulong value) => writer.Write(value);
        public void String(string value) => writer.Write(value);
        public void Write(byte[] buffer, int offset, int count) => writer.Write(buffer, offset, count);

        public void BytesWithSize(byte[] value)
        {
            writer.Write((uint)value.Length);
            writer.Write(value);
        }

        public void Send(SendInfo info)
        {
            var packet = stream.ToArray();
            Debug.Log($"Sent {(Message.Type)packet[0]} ({info.priority}) to {info.connection?.ipaddress}: {Convert.ToHexStringLower(packet)}");
        }
    }
}
