// Stand-in for the game's network and object data (ZDO, ZDOID, ZDOMan, ZDOVars, ZNet, ZNetScene, ZNetView,
// ZPackage, ZRoutedRpc, StringExtensionMethods): typed key/value data per object, the prefab registry, and
// RPCs delivered on this one machine (this machine is the server and the only peer). Only what the mod uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // The strings hashed so far, so a ZDO can name its keys when it is printed.
    internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

    // A stable 32-bit hash (FNV-1a over the UTF-16 code units): the same string always gives the same number.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str ?? "")
            {
                h ^= c;
                h *= 16777619;
            }
            lock (s_names) s_names[(int)h] = str ?? "";
            return (int)h;
        }
    }

    internal static string NameOf(int hash)
    {
        lock (s_names) return s_names.TryGetValue(hash, out string name) ? name : hash.ToString();
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    private readonly long m_userID;
    private readonly uint m_id;

    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 397);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    // A ZDOID is kept in two longs: the user id and the id.
    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    // By hash.
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L && id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    // By name: the same stores, keyed by the name's stable hash.
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    // The id, the owner and every value by key name.
    public override string ToString()
    {
        List<string> values = new List<string>();
        void Add<T>(Dictionary<int, T> store)
        {
            foreach (KeyValuePair<int, T> kv in store) values.Add(StringExtensionMethods.NameOf(kv.Key) + "=" + kv.Value);
        }
        Add(m_floats);
        Add(m_ints);
        Add(m_longs);
        Add(m_strings);
        Add(m_vec3);
        Add(m_quats);
        values.Sort(StringComparer.Ordinal);
        return "ZDO " + m_uid + " owner " + m_owner + (values.Count > 0 ? ": " + string.Join(", ", values) : "");
    }
}

// The hashes of the game's own ZDO keys that the mod and the game stand-ins read or write.
public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
}

// The ZDO store of this machine. A plain class, as in the game; World.Create makes the one instance.
public class ZDOMan
{
    public static ZDOMan instance { get; internal set; }

    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(s_sessionID, position, prefabHash);

    // A ZDO as the peer peerID made it: its id and its owner are that peer's.
    internal ZDO CreateNewZDO(long peerID, Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(peerID, m_nextUid++), position);
        zdo.SetOwner(peerID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Sends a ZDO to a peer. There are no other peers here, so nothing leaves this machine.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

// The network manager. This machine is the server; the network time runs with the frames.
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    // Seconds of network time; a world starts on the morning of day one (see EnvMan).
    private double m_netTime = 1500.0;
    internal long m_worldUID = 1;

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public double GetTimeSeconds() => m_netTime;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public long GetWorldUID() => m_worldUID;
    public static long GetUID() => ZDOMan.GetSessionID();

    // Moves the network time on (stand-in helper for the host and tests: skip ahead without running frames).
    public void AddTime(double seconds) => m_netTime += seconds;
}

// Bytes written and read in order.
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;

    // RPC parameters: written by their own type, read back by the handler's parameter type.
    internal static bool CanWrite(object o) =>
        o is int || o is uint || o is long || o is float || o is double || o is bool || o is string ||
        o is byte[] || o is ZPackage || o is Vector3 || o is Quaternion || o is ZDOID;

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            default: throw new NotSupportedException("ZPackage can't write " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        throw new NotSupportedException("ZPackage can't read " + t.Name);
    }
}

// One registered RPC handler: the delegate and the types it takes after the sender id.
internal sealed class RpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    internal RpcMethod(Delegate action, params Type[] types)
    {
        m_action = action;
        m_types = types;
    }

    // The values are serialised into a package and read back by the handler's types. Values of a type a
    // package can't hold are handed over as they are (nothing leaves this machine).
    internal void Invoke(long sender, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        object[] args = new object[m_types.Length + 1];
        args[0] = sender;
        if (Array.TrueForAll(parameters, ZPackage.CanWrite))
        {
            ZPackage pkg = new ZPackage();
            foreach (object p in parameters) pkg.WriteObject(p);
            pkg.SetPos(0);
            for (int i = 0; i < m_types.Length; i++) args[i + 1] = pkg.ReadObject(m_types[i]);
        }
        else
        {
            for (int i = 0; i < m_types.Length; i++) args[i + 1] = i < parameters.Length ? parameters[i] : null;
        }
        try
        {
            m_action.DynamicInvoke(args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

// Routed RPCs: a handler registered by name is called for every call sent to this peer or to everybody.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; internal set; }
    public static long Everybody = 0L;

    private readonly Dictionary<string, RpcMethod> m_functions = new Dictionary<string, RpcMethod>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = new RpcMethod(f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = new RpcMethod(f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = new RpcMethod(f, typeof(T), typeof(U), typeof(V));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name] = new RpcMethod(f, typeof(T), typeof(U), typeof(V), typeof(B));

    // To the server, which is this machine.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only this machine is connected: a call for another peer id reaches nobody.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(methodName, out RpcMethod m)) m.Invoke(m_sender != 0L ? m_sender : ZNet.GetUID(), parameters);
    }

    // The peer the calls being sent come from: this machine, unless SendAs stands in for another one.
    private long m_sender;

    // Stand-in helper for tests: the routed calls `send` makes arrive here as if another peer's machine sent them.
    public void SendAs(long peerID, Action send)
    {
        m_sender = peerID;
        try { send(); }
        finally { m_sender = 0L; }
    }
}

// A networked object: its ZDO (made on Awake, or the pending one ZNetScene hands over) and its RPCs.
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;

    // A ZDO for the next ZNetView that wakes (set by ZNetScene.CreateObject).
    internal static ZDO m_initZDO;

    // While set, a waking ZNetView gets no ZDO (a placement ghost).
    public static bool m_forceDisableInit;

    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<string, RpcMethod> m_functions = new Dictionary<string, RpcMethod>();

    private void Awake()
    {
        if (ZDOMan.instance == null || m_forceDisableInit) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // Keeps the ZDO's position in step with the object, as the owner does in the game.
    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = new RpcMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = new RpcMethod(f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = new RpcMethod(f, typeof(T), typeof(U));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = new RpcMethod(f, typeof(T), typeof(U), typeof(V));
    public void Unregister(string name) => m_functions.Remove(name);

    // To the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        // Only this machine is connected: a call for another peer id reaches nobody.
        if (targetID != Everybody && targetID != ZNet.GetUID()) return;
        if (m_functions.TryGetValue(method, out RpcMethod m)) m.Invoke(ZNet.GetUID(), parameters);
    }
}

// The prefab registry (by name hash) and the live networked objects (by ZDO).
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;
    }

    // Makes the object a ZDO stands for, from the prefab of the ZDO's prefab hash.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    // Stand-in helper for tests: a copy of an object as another peer made it (its ZDO's id and owner are that
    // peer's), as another player's character stands on this machine.
    public GameObject CopyFromPeer(GameObject original, long peerID, Vector3 position)
    {
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(peerID, position, Utils.GetPrefabName(original).GetStableHashCode());
        GameObject go = UnityEngine.Object.Instantiate(original, position, Quaternion.identity);
        ZNetView.m_initZDO = null;
        return go;
    }

    // Removes the object and its ZDO.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    internal IEnumerable<ZNetView> Instances() => m_instances.Values;
}
