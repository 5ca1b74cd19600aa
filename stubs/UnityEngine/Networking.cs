// Stand-in for Unity's networking (UNet), one host: NetworkServer.active is set by the host,
// Spawn registers an object and gives it a netId, NetworkWriter and NetworkReader really write
// and read bytes. Nothing is sent anywhere.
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

        public NetworkInstanceId netId => m_NetId;
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private uint m_DirtyBits;

        public void SetDirtyBit(uint dirtyBit) { m_DirtyBits |= dirtyBit; }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public static partial class NetworkServer
    {
        private static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();
        private static uint lastNetId;

        // Set by the host when it starts (stand-in).
        public static bool active { get; set; }

        /// <summary>
        /// Unity's Spawn logs an error and spawns nothing when the server is not active or the
        /// object has no NetworkIdentity. This stub never checks active and adds the identity
        /// itself. An object still registered keeps its netId on a second Spawn.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (!id.netId.IsEmpty() && spawned.ContainsKey(id.netId.Value)) return;
            id.m_NetId = new NetworkInstanceId(++lastNetId);
            spawned[id.m_NetId.Value] = obj;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (spawned.TryGetValue(netId.Value, out GameObject go) && go) return go;
            spawned.Remove(netId.Value);
            return null;
        }
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8, true); }

        public void Write(byte value) { w.Write(value); }
        public void Write(bool value) { w.Write(value); }
        public void Write(float value) { w.Write(value); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(NetworkInstanceId value) { WritePackedUInt32(value.Value); }
        public void Write(GameObject value)
        {
            NetworkIdentity id = value ? value.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(id ? id.netId.Value : 0u);
        }

        // Variable length: 7 bits a byte, high bit set while more follow.
        public void WritePackedUInt32(uint value) { WritePackedUInt64(value); }
        /// <summary>
        /// Unity's own packed layout groups the bytes differently, so bytes written here match only
        /// this stub's ReadPackedUInt32 and ReadPackedUInt64.
        /// </summary>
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

        public NetworkReader(byte[] buffer)
        {
            r = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false), Encoding.UTF8);
        }

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject()
        {
            uint id = ReadPackedUInt32();
            return id == 0 ? null : NetworkServer.FindLocalObject(new NetworkInstanceId(id));
        }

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
}
