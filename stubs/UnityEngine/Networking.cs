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
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }

    public static class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.Find(netId);
    }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public override string ToString() => Value.ToString();
    }

    // A 128-bit asset id, written as 32 hex digits.
    public struct NetworkHash128
    {
        private ulong high, low;
        public static NetworkHash128 Parse(string text) =>
            new NetworkHash128 { high = Convert.ToUInt64(text.Substring(0, 16), 16), low = Convert.ToUInt64(text.Substring(16, 16), 16) };
        public override string ToString() => high.ToString("x16") + low.ToString("x16");
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static uint nextId;
        [SerializeField] private NetworkHash128 m_AssetId;
        private NetworkInstanceId m_NetId;
        public bool localPlayerAuthority;
        public NetworkHash128 assetId => m_AssetId;
        public NetworkInstanceId netId => m_NetId;
        // The server owns every object; a client owns those with local player authority.
        public bool hasAuthority => NetworkServer.active || localPlayerAuthority && NetworkClient.active;
        private void Awake()
        {
            m_NetId = new NetworkInstanceId(++nextId);
            spawned[m_NetId.Value] = this;
        }
        private void OnDestroy() => spawned.Remove(m_NetId.Value);
        internal static GameObject Find(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId.Value, out NetworkIdentity identity) && identity ? identity.gameObject : null;
    }

    // State that changed is marked with SetDirtyBit; OnSerialize/OnDeserialize carry it to the clients.
    public class NetworkBehaviour : MonoBehaviour
    {
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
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
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        // A GameObject travels as the net id of its NetworkIdentity; 0 stands for none.
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            writer.Write(identity ? identity.netId.Value : 0u);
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
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
        public GameObject ReadGameObject()
        {
            var id = ReadNetworkId();
            return id.IsEmpty() ? null : NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
    }
}
