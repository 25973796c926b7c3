// The host's part shared by the example and the tests: a server world, spawning as the game does,
// and game time advanced frame by frame (coroutines resumed, LateUpdate run).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host;

public static class Engine
{
    internal static readonly List<Behaviour> Behaviours = new();
    static readonly List<(MonoBehaviour Owner, IEnumerator Routine, float ResumeAt)> Waiting = new();
    public static float Time { get; private set; }
    public static EnemyHud Hud { get; private set; } = null!;

    /// <summary>A fresh server world of one biome with the given global keys and an enemy HUD.</summary>
    public static void World(Heightmap.Biome biome, params string[] globalKeys)
    {
        Behaviours.Clear(); Waiting.Clear();
        ZNet.instance = new ZNet { m_isServer = true, m_uid = 1 };
        ZoneSystem.instance = new ZoneSystem();
        foreach (var key in globalKeys) ZoneSystem.instance.SetGlobalKey(key);
        WorldGenerator.instance = new WorldGenerator { m_biome = biome };
        Hud = new GameObject("EnemyHud", typeof(RectTransform)).AddComponent<EnemyHud>();
    }

    /// <summary>
    /// Instantiates "prefab(Clone)" with a "Visual" child whose renderer holds one material named after
    /// the prefab; ZNetView wakes before Character, with m_initZDO set to the stored ZDO of a reloaded one.
    /// </summary>
    public static Character Spawn(string prefab, Vector3 position, ZDO? stored = null)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = position;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Renderer>().sharedMaterials = new[] { new Material(prefab) };
        ZNetView.m_initZDO = stored;
        try
        {
            go.AddComponent<ZNetView>();
            var creature = (Character)go.AddComponent(prefab == "Player" ? typeof(Player) : typeof(Character));
            creature.m_name = prefab;
            return creature;
        }
        finally { ZNetView.m_initZDO = null; }
    }

    public static void Advance(float seconds) { for (var end = Time + seconds; Time < end;) Frame(); }

    public static void Frame(float seconds = 1 / 30f)
    {
        Time += seconds;
        var waiting = Waiting.ToArray();
        Waiting.Clear();
        foreach (var w in waiting) if (w.ResumeAt > Time) Waiting.Add(w); else Resume(w.Owner, w.Routine);
        Behaviours.RemoveAll(b => b == null);
        foreach (var b in Behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray())
            if (b.isActiveAndEnabled) Send(b, "LateUpdate");
    }

    /// <summary>Runs a coroutine to its next yield; it ends with its behaviour.</summary>
    internal static void Resume(MonoBehaviour owner, IEnumerator routine)
    {
        if (owner != null && routine.MoveNext()) Waiting.Add((owner, routine, Time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0)));
    }

    /// <summary>Calls a Unity message such as Awake on the component, if its class declares one.</summary>
    internal static void Send(Component component, string message)
    {
        for (var type = component.GetType(); type != null; type = type.BaseType)
            if (type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes) is { } method)
            { method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
    }
}
