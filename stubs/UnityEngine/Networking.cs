// Stand-in for Unity's networking (UNet), one host: NetworkServer.active is set by the host,
// Spawn registers an object and gives it a netId, authority is always local, NetworkWriter and
// NetworkReader really write and read bytes. Nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] private uint m_Value;

        public NetworkInstanceId(uint value) { m_Value = value; }

        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public sealed partial class NetworkIdentity : Behaviour
    {
        [NonSerialized] internal NetworkInstanceId m_NetId;
        [SerializeField] private bool m_ServerOnly;
        [SerializeField] private bool m_LocalPlayerAuthority;

        public NetworkInstanceId netId => m_NetId;
        public bool isServer => NetworkServer.active && !m_NetId.IsEmpty();
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => true;
        public bool serverOnly { get { return m_ServerOnly; } set { m_ServerOnly = value; } }
        public bool localPlayerAuthority { get { return m_LocalPlayerAuthority; } set { m_LocalPlayerAuthority = value; } }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private uint m_DirtyBits;

        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => true;
        public bool localPlayerAuthority => true;
        public uint syncVarDirtyBits => m_DirtyBits;

        public void SetDirtyBit(uint dirtyBit) { m_DirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits() { m_DirtyBits = 0; }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnNetworkDestroy() { }
    }

    public static partial class NetworkServer
    {
        private static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();
        private static uint lastNetId;

        // Set by the host when it starts (stand-in).
        public static bool active { get; set; }

        public static void Spawn(GameObject obj)
        {
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (!id.netId.IsEmpty() && spawned.ContainsKey(id.netId.Value)) return;
            id.m_NetId = new NetworkInstanceId(++lastNetId);
            spawned[id.m_NetId.Value] = obj;
            foreach (NetworkBehaviour b in obj.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnStartServer();
            foreach (NetworkBehaviour b in obj.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnStartClient();
        }

        public static void UnSpawn(GameObject obj)
        {
            NetworkIdentity id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id == null || !spawned.Remove(id.netId.Value)) return;
            foreach (NetworkBehaviour b in obj.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDestroy();
            id.m_NetId = default;
        }

        public static void Destroy(GameObject obj)
        {
            UnSpawn(obj);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (spawned.TryGetValue(netId.Value, out GameObject go) && go) return go;
            spawned.Remove(netId.Value);
            return null;
        }
    }

    public static partial class NetworkClient
    {
        // One host: its local client runs whenever the server does.
        public static bool active => NetworkServer.active;
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8, true); }

        public short Position => (short)stream.Position;
        public byte[] ToArray() => stream.ToArray();
        public byte[] AsArray() => stream.ToArray();

        public void Write(byte value) { w.Write(value); }
        public void Write(sbyte value) { w.Write(value); }
        public void Write(bool value) { w.Write(value); }
        public void Write(char value) { w.Write((ushort)value); }
        public void Write(short value) { w.Write(value); }
        public void Write(ushort value) { w.Write(value); }
        public void Write(int value) { w.Write(value); }
        public void Write(uint value) { w.Write(value); }
        public void Write(long value) { w.Write(value); }
        public void Write(ulong value) { w.Write(value); }
        public void Write(float value) { w.Write(value); }
        public void Write(double value) { w.Write(value); }
        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Vector4 value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Color32 value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(NetworkInstanceId value) { WritePackedUInt32(value.Value); }
        public void Write(GameObject value)
        {
            NetworkIdentity id = value ? value.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(id ? id.netId.Value : 0u);
        }
        public void Write(NetworkIdentity value) { WritePackedUInt32(value ? value.netId.Value : 0u); }
        public void Write(byte[] buffer, int count) { w.Write(buffer, 0, count); }
        public void WriteBytesFull(byte[] buffer)
        {
            WritePackedUInt32((uint)(buffer?.Length ?? 0));
            if (buffer != null) w.Write(buffer);
        }

        // Variable length: 7 bits a byte, high bit set while more follow.
        public void WritePackedUInt32(uint value) { WritePackedUInt64(value); }
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                w.Write(b);
            }
            while (value != 0);
        }
    }

    public partial class NetworkReader
    {
        private readonly BinaryReader r;
        private readonly MemoryStream stream;

        public NetworkReader(byte[] buffer)
        {
            stream = new MemoryStream(buffer ?? new byte[0], false);
            r = new BinaryReader(stream, Encoding.UTF8);
        }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)stream.Position;
        public int Length => (int)stream.Length;

        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public char ReadChar() => (char)r.ReadUInt16();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public long ReadInt64() => r.ReadInt64();
        public ulong ReadUInt64() => r.ReadUInt64();
        public float ReadSingle() => r.ReadSingle();
        public double ReadDouble() => r.ReadDouble();
        public string ReadString()
        {
            int n = r.ReadUInt16();
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject()
        {
            uint id = ReadPackedUInt32();
            return id == 0 ? null : NetworkServer.FindLocalObject(new NetworkInstanceId(id));
        }
        public NetworkIdentity ReadNetworkIdentity()
        {
            GameObject go = ReadGameObject();
            return go ? go.GetComponent<NetworkIdentity>() : null;
        }
        public byte[] ReadBytes(int count) => r.ReadBytes(count);
        public byte[] ReadBytesAndSize() => r.ReadBytes((int)ReadPackedUInt32());

        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            int shift = 0;
            byte b;
            do
            {
                b = r.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                shift += 7;
            }
            while ((b & 0x80) != 0);
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ServerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ServerCallbackAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ClientAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ClientCallbackAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ClientRpcAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class CommandAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class TargetRpcAttribute : Attribute
    {
        public int channel;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class NetworkSettingsAttribute : Attribute
    {
        public int channel;
        public float sendInterval = 0.1f;
    }
}
