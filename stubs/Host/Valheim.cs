// Stand-in for Valheim (publicized): network views and ZDOs, the server, global keys, biomes,
// characters and the enemy HUD. Host.Engine.World and Host.Engine.Spawn set them up as the game does.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class ZDO
{
    public long m_owner;
    readonly Dictionary<string, object> _values = new();
    public string GetString(string name, string defaultValue = "") => _values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => _values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public void Set(string name, string value) => _values[name] = value;
    public void Set(string name, bool value) => _values[name] = value;
}

public class ZNet { public static ZNet? instance; public bool m_isServer; public long m_uid; public bool IsServer() => m_isServer; }

public class ZoneSystem
{
    public static ZoneSystem? instance;
    public readonly HashSet<string> m_globalKeys = new();
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}

public class Heightmap { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }

/// <summary>A world of one biome.</summary>
public class WorldGenerator { public static WorldGenerator? instance; public Heightmap.Biome m_biome; public Heightmap.Biome GetBiome(Vector3 point) => m_biome; }

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.IndexOf("(Clone)") is >= 0 and var i ? gameObject.name[..i] : gameObject.name;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The stored ZDO while a saved object is loaded; null for a fresh spawn.</summary>
    public static ZDO? m_initZDO;
    public ZDO? m_zdo;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_zdo = m_initZDO ?? new ZDO { m_owner = ZNet.instance?.m_uid ?? 0 };
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.instance?.m_uid;
    public ZDO? GetZDO() => m_zdo;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    /// <summary>
    /// Awake has an empty body here, unlike Valheim's Character, whose Awake sets up the
    /// character's components and state.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
    /// <summary>
    /// The hover name is m_name exactly as stored, whereas Valheim passes it through its
    /// localization first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;
    public bool IsPlayer() => this is Player;
}

public class Player : Character { }

public class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character = null!; public GameObject m_gui = null!; public TextMeshProUGUI m_name = null!; }
    public readonly Dictionary<Character, HudData> m_huds = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        // The HUD is built as two bare objects with only a TextMeshProUGUI name label, unlike
        // Valheim, which instantiates it from a template with health bars and level stars.
        var gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        var label = new GameObject("Name", typeof(RectTransform));
        label.transform.SetParent(gui.transform, false);
        m_huds.Add(c, new HudData { m_character = c, m_gui = gui, m_name = label.AddComponent<TextMeshProUGUI>() });
    }
    /// <summary>Every frame the name label shows the creature's hover name.</summary>
    void LateUpdate() { foreach (var hud in m_huds.Values) if (hud.m_character != null) hud.m_name.text = hud.m_character.GetHoverName(); }
}
