// Stand-in for Unity's UNet (UnityEngine.Networking): host mode (server and client both active), network ids
// handed out when a NetworkIdentity awakes, and NetworkWriter/NetworkReader as a real little-endian byte stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
    }

    public static class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    // A 128-bit asset id, written as 32 hex digits.
    public struct NetworkHash128
    {
        private ulong high, low;
        public static NetworkHash128 Parse(string text) =>
            new NetworkHash128 { high = Convert.ToUInt64(text.Substring(0, 16), 16), low = Convert.ToUInt64(text.Substring(16, 16), 16) };
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static uint nextId;
        [SerializeField] private NetworkHash128 m_AssetId;
        internal uint netId;
        public bool localPlayerAuthority;
        // The server owns every object; a client owns those with local player authority.
        public bool hasAuthority => NetworkServer.active || localPlayerAuthority && NetworkClient.active;
        private void Awake()
        {
            netId = ++nextId;
            spawned[netId] = this;
        }
        private void OnDestroy() => spawned.Remove(netId);
        // Ids start at 1: 0 finds nothing.
        internal static GameObject Find(uint netId) =>
            spawned.TryGetValue(netId, out NetworkIdentity identity) && identity ? identity.gameObject : null;
    }

    // Host mode has no remote clients: SetDirtyBit marks nothing, and OnSerialize/OnDeserialize run only when called.
    public class NetworkBehaviour : MonoBehaviour
    {
        public void SetDirtyBit(uint dirtyBit) { }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(bool value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        // A string goes as its UTF-8 byte count (ushort) and the bytes; null is sent as empty.
        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        // A GameObject travels as the net id of its NetworkIdentity; 0 stands for none.
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            writer.Write(identity ? identity.netId : 0u);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }
        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public GameObject ReadGameObject() => NetworkIdentity.Find(reader.ReadUInt32());
    }
}
