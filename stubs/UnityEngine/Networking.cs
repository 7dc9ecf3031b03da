// A plain stand-in for UNET, written so the mod runs here; not the real thing. It is an in-process loopback:
// the host is a server with a local client, and a remote client may be played by the same process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    /// <summary>One side of the loopback. While Current is a remote client, NetworkServer.active reads false.</summary>
    public sealed class NetworkPeer
    {
        public static readonly NetworkPeer Host = new();
        public static NetworkPeer Remote;
        public static NetworkPeer Current = Host;
        public NetworkClient client;
        public NetworkConnection connection;

        public static void As(NetworkPeer peer, Action action)
        {
            var previous = Current; Current = peer;
            try { action(); } finally { Current = previous; }
        }
    }

    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public static NetworkInstanceId Invalid => new(uint.MaxValue);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId;
        internal NetworkPeer owner;
        public bool hasAuthority => (owner ?? NetworkPeer.Host) == NetworkPeer.Current;
        public static NetworkPeer OwnerOf(GameObject go)
        {
            var identity = go.GetComponentInParent<NetworkIdentity>();
            return identity ? identity.owner ?? NetworkPeer.Host : NetworkPeer.Host;
        }
    }

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage message);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new() { var m = new T(); m.Deserialize(reader); return m; }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(byte v) => writer.Write(v);
        public void Write(bool v) => writer.Write(v);
        public void Write(uint v) => writer.Write(v);
        public void Write(float v) => writer.Write(v);
        public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
        public void Write(NetworkInstanceId v) => writer.Write(v.Value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new(reader.ReadUInt32());
    }

    /// <summary>The link between one client and the server: the client sends on it, the server's handlers see it as message.conn.</summary>
    public class NetworkConnection
    {
        public NetworkPeer peer;
        public void Send(short msgType, MessageBase message) => NetworkServer.Receive(this, msgType, Bytes(message));
        internal static byte[] Bytes(MessageBase message) { var w = new NetworkWriter(); message.Serialize(w); return w.ToArray(); }
        internal void Deliver(short msgType, byte[] data)
        {
            if (peer.client == null || !peer.client.handlers.TryGetValue(msgType, out var handler)) return;
            NetworkPeer.As(peer, () => handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(data) }));
        }
    }

    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        public NetworkConnection connection;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
    }

    public static class NetworkServer
    {
        static bool listening;
        static uint nextId;
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        static readonly Dictionary<uint, GameObject> objects = new();
        public static readonly List<NetworkConnection> connections = new();
        public static bool active => listening && NetworkPeer.Current == NetworkPeer.Host;

        public static void Listen() => listening = true;
        public static void Shutdown() { listening = false; handlers.Clear(); objects.Clear(); connections.Clear(); }
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void SendToAll(short msgType, MessageBase message)
        {
            var data = NetworkConnection.Bytes(message);
            foreach (var connection in connections.ToList()) connection.Deliver(msgType, data);
        }
        /// <summary>
        /// The channel argument is ignored, and the message goes out exactly as with SendToAll. In
        /// UNET, the channel picks which configured quality-of-service channel carries the message.
        /// </summary>
        public static void SendByChannelToAll(short msgType, MessageBase message, int channel) => SendToAll(msgType, message);
        internal static void Receive(NetworkConnection from, short msgType, byte[] data)
        {
            if (!listening || !handlers.TryGetValue(msgType, out var handler)) return;
            NetworkPeer.As(NetworkPeer.Host, () => handler(new NetworkMessage { msgType = msgType, conn = from, reader = new NetworkReader(data) }));
        }
        /// <summary>
        /// This only assigns the next id (the first is 1), records the owner and stores the object
        /// for lookup. Nothing is sent to any client, whereas UNET's Spawn also creates the object
        /// on every ready client.
        /// </summary>
        public static void Spawn(GameObject go, NetworkPeer owner = null)
        {
            var identity = go.GetComponent<NetworkIdentity>();
            identity.netId = new NetworkInstanceId(++nextId);
            identity.owner = owner;
            objects[identity.netId.Value] = go;
        }
        public static GameObject FindLocalObject(NetworkInstanceId id) =>
            objects.TryGetValue(id.Value, out var go) && go ? go : null;
    }

    public static class ClientScene
    {
        public static NetworkConnection readyConnection => NetworkPeer.Current.connection;
        /// <summary>
        /// This reads the server's table, so the host and the remote client find the very same
        /// instance. In UNET, each client looks up its own local copies of spawned objects.
        /// </summary>
        public static GameObject FindLocalObject(NetworkInstanceId id) => NetworkServer.FindLocalObject(id);
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;
    }
}
