// Stand-in for the game's world side: the network layer as it runs inside one process (ZNet, ZDO,
// ZDOID, ZDOMan, ZNetView, ZRoutedRpc, ZNetScene, ZSyncTransform), stable name hashes, zones,
// the game object, the player profile, the version and the small helpers (Utils, ZLog).
// Items and recipes are in Items.cs; the HUD, console, map, camera, weather and input in Hud.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's deterministic string hash (the same on every machine and run).</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

/// <summary>Whole-number 2D coordinate (zones and inventory grid positions).</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => $"({x},{y})";
}

public static class ZLog
{
    public static void Log(object o) => System.Console.WriteLine(o);
    public static void LogWarning(object o) => System.Console.WriteLine("[Warning] " + o);
    public static void LogError(object o) => System.Console.WriteLine("[Error] " + o);
}

// ---------------------------------------------------------------------------------------------
// Network objects: ids, data, the object manager
// ---------------------------------------------------------------------------------------------

/// <summary>Id of a network object: the session that made it and a running number.</summary>
[Serializable]
public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private long m_userID;
    private uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => m_userID.GetHashCode() ^ m_id.GetHashCode();
    public override string ToString() => m_userID.ToString(CultureInfo.InvariantCulture) + ":" + m_id.ToString(CultureInfo.InvariantCulture);
}

/// <summary>A network object's shared data: owner, prefab, position and typed values by key hash.</summary>
public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public uint OwnerRevision;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private bool m_destroyed;

    private readonly Dictionary<int, int> m_ints = new();
    private readonly Dictionary<int, long> m_longs = new();
    private readonly Dictionary<int, float> m_floats = new();
    private readonly Dictionary<int, string> m_strings = new();
    private readonly Dictionary<int, Vector3> m_vec3 = new();
    private readonly Dictionary<int, Quaternion> m_quats = new();
    private readonly Dictionary<int, byte[]> m_bytes = new();
    private readonly Dictionary<int, ZDOID> m_zdoids = new();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => !m_destroyed;
    internal void MarkDestroyed() => m_destroyed = true;

    // ---- owner, prefab, transform ----
    public long GetOwner() => m_owner;
    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
            OwnerRevision++;
        }
    }
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwnerInternal(long uid) => m_owner = uid;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    private void Changed() => DataRevision++;

    // ---- set by name ----
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    // ---- set by hash ----
    public void Set(int hash, int value) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; Changed(); }
    public void Set(int hash, string value) { m_strings[hash] = value ?? ""; Changed(); }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; Changed(); }
    public void Set(int hash, ZDOID value) { m_zdoids[hash] = value; Changed(); }

    // ---- get by name ----
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    // ---- get by hash ----
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>The game's well-known ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

/// <summary>Every network object of this process, by id, with the sector lookups the scene uses.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>This process's session (peer) id; deterministic.</summary>
    private static long s_sessionID = 100000001L;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1;
    private readonly int m_width;

    public ZDOMan(int width = 512)
    {
        m_width = width;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    /// <summary>A ZDO with a given id, as another peer's object arriving here would.</summary>
    public ZDO CreateNewZDO(ZDOID id, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(id.UserID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null)
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.MarkDestroyed();
    }

    /// <summary>The ZDOs in the zones within <paramref name="area"/> zones of <paramref name="sector"/>;
    /// distant-flagged ones within twice that go to the second list when one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var s = zdo.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area)
            {
                sectorObjects?.Add(zdo);
            }
            else if (distantSectorObjects != null && zdo.Distant && d <= area * 2)
            {
                distantSectorObjects.Add(zdo);
            }
        }
    }

    public void ShutDown()
    {
        m_objectsByID.Clear();
        if (instance == this)
        {
            instance = null;
        }
    }
}

// ---------------------------------------------------------------------------------------------
// The network itself: time, server flag, routed calls
// ---------------------------------------------------------------------------------------------

/// <summary>The network: one process that is the server (or, for a test, a client), with network time.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Stand-in: whether this process is the server (single player is). A test sets it.</summary>
    public bool m_isServer = true;

    private double m_netTime = 2040.0;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (instance != this)
        {
            return;
        }
        m_zdoMan?.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc)
        {
            ZRoutedRpc.instance = null;
        }
        instance = null;
    }

    public bool IsServer() => m_isServer;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

}

/// <summary>A call by name with typed arguments, held for a registered name.</summary>
internal sealed class RpcHandler
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RpcHandler(Delegate action)
    {
        m_action = action;
        var ps = action.Method.GetParameters();
        m_types = new Type[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            m_types[i] = ps[i].ParameterType;
        }
    }

    public void Invoke(string name, long sender, object[] args)
    {
        args ??= Array.Empty<object>();
        var call = new object[m_types.Length];
        call[0] = sender;
        for (int i = 1; i < m_types.Length; i++)
        {
            object a = i - 1 < args.Length ? args[i - 1] : null;
            var t = m_types[i];
            if (a != null && !t.IsInstanceOfType(a) && a is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
            {
                a = Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
            }
            else if (a == null && t.IsValueType)
            {
                a = Activator.CreateInstance(t);
            }
            call[i] = a;
        }
        try
        {
            m_action.DynamicInvoke(call);
        }
        catch (TargetInvocationException e)
        {
            ZLog.LogError($"RPC {name}: {e.InnerException}");
        }
    }
}

/// <summary>
/// Calls routed by peer id. Everything runs in this process: a call to everybody or to this
/// process's own peer runs its handler at once; a call to another peer id is recorded in
/// <see cref="m_sentToOthers"/> (there is no other process to run it).
/// </summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly bool m_server;
    private readonly Dictionary<int, RpcHandler> m_functions = new();

    /// <summary>Stand-in: calls addressed to other peers, as (target, method, arguments).</summary>
    public readonly List<(long target, string method, object[] args)> m_sentToOthers = new();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private bool IsServer => ZNet.instance != null ? ZNet.instance.IsServer() : m_server;

    public long GetServerPeerID() => IsServer ? ZDOMan.GetSessionID() : -1L;

    /// <summary>A call to the server: here when this process is the server, else recorded.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetPeerID != Everybody && targetPeerID != me)
        {
            m_sentToOthers.Add((targetPeerID, methodName, parameters));
            return;
        }
        HandleRoutedRPC(me, methodName, parameters);
    }

    /// <summary>A call for one network object: its ZNetView's handler runs (the object is this process's).</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        var nview = go != null ? go.GetComponent<ZNetView>() : null;
        if (nview != null)
        {
            nview.HandleRPC(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }

    /// <summary>Runs a registered handler as if the call came from <paramref name="sender"/>;
    /// a test uses it for a call arriving from another peer.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var h))
        {
            h.Invoke(methodName, sender, parameters);
        }
    }
}

// ---------------------------------------------------------------------------------------------
// Scene objects on the network
// ---------------------------------------------------------------------------------------------

/// <summary>A scene object's link to its ZDO, and its per-object calls.</summary>
public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>While true, new views make no ZDO (prefabs being built).</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private Dictionary<int, RpcHandler> m_functions = new();

    private void Awake()
    {
        // Instantiate copies private fields too: a copy starts without its source's ZDO or calls.
        m_zdo = null;
        m_functions = new Dictionary<int, RpcHandler>();
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        var zdo = ZNetScene.instance.TakeInitZDO()
                  ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        zdo.Persistent = m_persistent;
        zdo.Distant = m_distant;
        zdo.Type = m_type;
        zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale)
        {
            zdo.Set("scale", transform.localScale);
        }
        m_zdo = zdo;
        ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RpcHandler(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the object's handler. Every peer's copy of the object is this one, so the
    /// call runs here for any target.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        HandleRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    /// <summary>Calls the object's owner's handler (here).</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0L, method, parameters);

    /// <summary>Runs a registered handler as if the call came from <paramref name="sender"/>.</summary>
    public void HandleRPC(long sender, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var h))
        {
            h.Invoke(method, sender, parameters);
        }
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

/// <summary>The network scene: prefabs by name and hash, and the live instance of each ZDO.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private ZDO m_initZDO;

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (var prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        var found = GetPrefab(name.GetStableHashCode());
        if (found != null)
        {
            return found;
        }
        foreach (var p in m_prefabs)
        {
            if (p != null && p.name == name)
            {
                return p;
            }
        }
        foreach (var p in m_nonNetViewPrefabs)
        {
            if (p != null && p.name == name)
            {
                return p;
            }
        }
        return null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) && p != null ? p : null;

    /// <summary>Registers a prefab by its name (stand-in convenience; Jotunn adds to the lists).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        var view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;

    /// <summary>Makes the object for a ZDO (one arriving from elsewhere, or one kept while unloaded).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        m_initZDO = zdo;
        try
        {
            return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            m_initZDO = null;
        }
    }

    /// <summary>Destroys a networked object: its ZDO too when this process owns it.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            var zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
            {
                ZDOMan.instance?.DestroyZDO(zdo);
            }
        }
        UnityEngine.Object.Destroy(go);
    }

    internal ZDO TakeInitZDO()
    {
        var z = m_initZDO;
        m_initZDO = null;
        return z;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var v) && ReferenceEquals(v, view))
        {
            m_instances.Remove(zdo);
        }
    }
}

/// <summary>Keeps a networked object's transform and its ZDO in step: the owner writes, others read.</summary>
public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition)
            {
                zdo.SetPosition(transform.position);
            }
            if (m_syncRotation)
            {
                zdo.SetRotation(transform.rotation);
            }
            if (m_syncScale)
            {
                zdo.Set("scale", transform.localScale);
            }
            return;
        }
        if (m_syncPosition)
        {
            transform.position = zdo.GetPosition();
        }
        if (m_syncRotation)
        {
            transform.rotation = zdo.GetRotation();
        }
    }
}

// ---------------------------------------------------------------------------------------------
// Zones, the game, the profile, the version, helpers
// ---------------------------------------------------------------------------------------------

/// <summary>Zones of 64 m, a flat ground at height 0, and the location icons of the world.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    /// <summary>Stand-in: the world's location icons by location name (the start temple and so on).</summary>
    public Dictionary<string, Vector3> m_locationIcons = new();
    /// <summary>Stand-in: the height of the flat ground.</summary>
    public float m_groundHeight;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

}

/// <summary>What the game knows of the local character between sessions: name, id, bed.</summary>
public partial class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;

    public PlayerProfile(string name = "Stand-in", long playerID = 12345L)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point)
    {
        m_haveCustomSpawnPoint = true;
        m_customSpawnPoint = point;
    }
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;

    // Stand-in: of the player's saved data, its custom data.
    private Dictionary<string, string> m_customData = new();
    public void SavePlayerData(Player player) => m_customData = new Dictionary<string, string>(player.m_customData);
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        player.m_customData = new Dictionary<string, string>(m_customData);
    }
}

/// <summary>The running game session.</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Stand-in: leaving the world: the profile keeps the local player's data and the player goes.
    public void Logout()
    {
        m_playerProfile.SavePlayerData(Player.m_localPlayer);
        ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
    }

    // The local player comes in: made from the player prefab, loaded from the profile, then spawned.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance.GetPrefab("Player");
        var player = Instantiate(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        m_playerProfile.LoadPlayerData(player);
        player.SetLocalPlayer();
        player.OnSpawned(false);
        return player;
    }
}

/// <summary>The local platform user.</summary>
public partial class UserInfo
{
    public string Name = "Stand-in";
    public PlatformUserID UserId = new PlatformUserID("Steam", "76561190000000001");

    private static readonly UserInfo s_local = new UserInfo();
    public static UserInfo GetLocalUser() => s_local;
}

public struct PlatformUserID
{
    public string m_platform;
    public string m_userID;

    public PlatformUserID(string platform, string userID)
    {
        m_platform = platform;
        m_userID = userID;
    }

    public override string ToString() => m_platform + "_" + m_userID;
}

public partial struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString() => $"{m_major}.{m_minor}.{m_patch}";
}

public partial class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(0, 221, 4);
}

public static partial class Utils
{
    /// <summary>The game camera's Camera, or any camera in the scene.</summary>
    public static Camera GetMainCamera()
    {
        if (GameCamera.instance != null)
        {
            var cam = GameCamera.instance.GetComponent<Camera>();
            if (cam != null)
            {
                return cam;
            }
        }
        return UnityEngine.Object.FindObjectOfType<Camera>();
    }

    /// <summary>A prefab instance's prefab name: the object name up to its first "(" or space.</summary>
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        if (name == null)
        {
            return "";
        }
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static Transform FindChild(Transform parent, string name)
    {
        if (parent == null)
        {
            return null;
        }
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }
            var found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}
