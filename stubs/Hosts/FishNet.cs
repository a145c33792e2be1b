// Stand-in for FishNet, which can't be had outside the game: an in-process network of one host and the
// players that join it. A broadcast is written with the registered writer and read back with the registered
// reader, as it would be on the wire. What the server sends to the host's own connection reaches the host's
// client handlers; what it sends to a remote player's connection is kept on that connection.
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get; internal set; }
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static bool IsServerStarted => ServerManager != null && ServerManager.Started;
        public static bool IsClientStarted => ClientManager != null && ClientManager.Started;
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
}

namespace FishNet.Serializing
{
    public class Writer
    {
        private readonly MemoryStream _bytes = new MemoryStream();

        public void WriteInt32(int value) => _bytes.Write(BitConverter.GetBytes(value), 0, 4);
        public void WriteUInt64(ulong value) => _bytes.Write(BitConverter.GetBytes(value), 0, 8);
        public byte[] ToArray() => _bytes.ToArray();
    }

    public class Reader
    {
        private readonly byte[] _data;
        private int _position;

        public Reader(byte[] data) { _data = data; }

        public int ReadInt32()
        {
            int value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }

        public ulong ReadUInt64()
        {
            ulong value = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            return value;
        }
    }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    internal static class Wire
    {
        public static byte[] Write<T>(T message)
        {
            var writer = new Writer();
            (GenericWriter<T>.Write ?? throw new InvalidOperationException("No writer is registered for " + typeof(T).Name))(writer, message);
            return writer.ToArray();
        }

        public static T Read<T>(byte[] data)
        {
            return (GenericReader<T>.Read ?? throw new InvalidOperationException("No reader is registered for " + typeof(T).Name))(new Reader(data));
        }
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal NetworkConnection(int clientId) { ClientId = clientId; }

        public int ClientId { get; }
        public bool IsActive { get; internal set; } = true;

        /// What the server sent to this remote player's client, as that client reads it.
        public readonly List<object> Received = new List<object>();

        /// This player's client sends a broadcast to the server.
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            // Here a connection's Broadcast goes from that client to the server; in FishNet it
            // sends from the server to this connection.
            InstanceFinder.ServerManager.Receive<T>(this, Wire.Write(message), channel);
        }
    }
}

namespace FishNet.Managing
{
    public class NetworkManager
    {
        public NetworkManager()
        {
            ServerManager = new ServerManager();
            ClientManager = new ClientManager();
            InstanceFinder.NetworkManager = this;
        }

        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }
    }

    public class ServerManager
    {
        private readonly Dictionary<Type, Action<NetworkConnection, byte[], Channel>> _handlers = new Dictionary<Type, Action<NetworkConnection, byte[], Channel>>();
        private readonly List<NetworkConnection> _clients = new List<NetworkConnection>();
        private int _nextId;

        public bool Started { get; private set; }

        public void StartConnection() => Started = true;

        public void StopConnection()
        {
            Started = false;
            foreach (NetworkConnection conn in _clients)
                conn.IsActive = false;
            _clients.Clear();
        }

        /// A player's client connects; the host's own client is the first.
        public NetworkConnection Connect()
        {
            var conn = new NetworkConnection(_nextId++);
            _clients.Add(conn);
            return conn;
        }

        public void Disconnect(NetworkConnection conn)
        {
            conn.IsActive = false;
            _clients.Remove(conn);
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            // requireAuthentication is ignored here, so every client's broadcast reaches the
            // handler; FishNet drops broadcasts from unauthenticated clients when it is true.
            _handlers[typeof(T)] = (conn, data, channel) => handler(conn, Wire.Read<T>(data), channel);
        }

        /// To every connected client.
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            foreach (NetworkConnection conn in _clients.ToArray())
                Broadcast(conn, message, requireAuthenticated, channel);
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            byte[] data = Wire.Write(message);
            // Delivery here happens inside this call and ignores the channel; FishNet sends
            // through its transport, and the receiving handler runs later.
            if (connection == InstanceFinder.ClientManager.Connection)
                InstanceFinder.ClientManager.Receive<T>(data, channel);
            else
                connection.Received.Add(Wire.Read<T>(data));
        }

        internal void Receive<T>(NetworkConnection from, byte[] data, Channel channel)
        {
            if (Started && _handlers.TryGetValue(typeof(T), out var handler))
                handler(from, data, channel);
        }
    }

    public class ClientManager
    {
        private readonly Dictionary<Type, Action<byte[], Channel>> _handlers = new Dictionary<Type, Action<byte[], Channel>>();

        public bool Started { get; private set; }

        /// The host's own connection to its server, while the client runs.
        public NetworkConnection Connection { get; private set; }

        public void StartConnection()
        {
            Started = true;
            Connection = InstanceFinder.ServerManager.Connect();
        }

        public void StopConnection()
        {
            Started = false;
            Connection = null;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            _handlers[typeof(T)] = (data, channel) => handler(Wire.Read<T>(data), channel);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            Connection.Broadcast(message, channel);
        }

        internal void Receive<T>(byte[] data, Channel channel)
        {
            if (_handlers.TryGetValue(typeof(T), out var handler))
                handler(data, channel);
        }
    }
}
