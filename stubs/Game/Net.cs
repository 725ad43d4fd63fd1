// Plain stand-in for the game (Valheim): only the members the add-on uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    // One machine only: this is the session id that owns every local ZDO.
    public static long GetUID() => 1L;
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public class ZDO
{
    private static uint s_nextId = 1;

    public ZDOID m_uid = new ZDOID(ZNet.GetUID(), s_nextId++);
    private long m_owner = ZNet.GetUID();
    /// <summary>
    /// All types share one map here, so setting a value of one type under a name replaces a value
    /// of another type under it and the other typed getter then returns its default; the game keeps
    /// each type apart.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, float value) { m_values[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
    }

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        m_zdo = new ZDO();
        m_functions = new Dictionary<int, Delegate>();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = f; }

    // Delivered to this machine's handler at once; the sender is this machine.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.GetUID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}
