// The host's part, as BepInEx and Valheim do it: a server world in the given season and biome, the
// SLS stand-in and the plug-in loaded, the named prefabs spawned, game time advanced, and a report.
using System.Reflection;
using BepInEx;
using Host;
using UnityEngine;
using UnityEngine.UI;

string[] seasons = { "winter", "spring", "summer", "autumn" };
// The first "--stored=" argument gives the stored season ("--stored=winter" gives "winter"). Every
// such argument is dropped from rest, whatever its position.
var stored = args.FirstOrDefault(a => a.StartsWith("--stored="))?["--stored=".Length..];
var rest = args.Where(a => !a.StartsWith("--stored=")).ToArray();
// rest[0] is the season, rest[1] the biome and rest[2..] at least one prefab. Skip(1) leaves the
// enum's first biome name out of the accepted names.
if (rest.Length < 3 || !seasons.Contains(rest[0]) || !Enum.GetNames<Heightmap.Biome>().Skip(1).Contains(rest[1]) || stored != null && !seasons.Contains(stored))
{
    Console.WriteLine("usage: Example <winter|spring|summer|autumn> <" + string.Join("|", Enum.GetNames<Heightmap.Biome>().Skip(1)) + "> [--stored=<season>] <Prefab>...");
    Console.WriteLine("  --stored=<season>  spawn them as reloaded creatures whose saved data holds that birth season");
    // Exit code 2 marks a usage error; 0 is returned after a full report.
    return 2;
}

// Resolved against the working directory; the plug-in's settings file is named after its GUID
// inside it.
Paths.ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
Console.WriteLine("Settings: " + Path.Combine(Paths.ConfigPath, "BrameRio.SeasonalSLSBridge.cfg"));
// Builds the global key as Plugin.GetSeason expects: "autumn" gives "Season_Fall" and "spring"
// gives "Season_Spring".
Engine.World(Enum.Parse<Heightmap.Biome>(rest[1]), "Season_" + (rest[0] == "autumn" ? "Fall" : char.ToUpper(rest[0][0]) + rest[0][1..]));
// Loaded first, because AddComponent below runs the plug-in's Awake, and its SLS API check, at
// once.
Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "StarLevelSystem.dll"));
var manager = new GameObject("BepInEx_Manager");
// Adds every BaseUnityPlugin subclass that carries BepInPlugin to one manager object.
foreach (var type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SeasonalSLSBridge.dll")).GetTypes())
    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

const string SeasonKey = "BrameRio.SeasonalSLSBridge.season";
var creatures = rest.Skip(2).Select((prefab, i) =>
{
    ZDO? saved = null;
    // The saved ZDO is owned by this server's uid and already holds the birth season, as a
    // reloaded creature's data would.
    if (stored != null) { saved = new ZDO { m_owner = ZNet.instance!.m_uid }; saved.Set(SeasonKey, stored); }
    // Spawns the creatures 5 units apart along x: the first at 0, the second at 5.
    return Engine.Spawn(prefab, new Vector3(i * 5, 0, 0), saved);
}).ToList();
// Sixty seconds of 1/30 s frames, well past the default two-second roll delay, so the delayed
// rolls have run.
Engine.Advance(60);
foreach (var creature in creatures) Engine.Hud.ShowHud(creature, false);
// One more frame runs LateUpdate after the HUDs are shown, so the icon is in place before the
// report.
Engine.Frame();

foreach (var creature in creatures)
{
    // The empty default means no birth season was stored, which prints "(none)".
    var season = creature.GetComponent<ZNetView>().GetZDO()!.GetString(SeasonKey, "");
    var modifiers = StarLevelSystem.API.GetCreaturesModifiers(creature);
    Console.WriteLine($"{Utils.GetPrefabName(creature.gameObject)}: birth season {(season == "" ? "(none)" : season)}; " +
        $"SLS modifiers: {(modifiers.Count == 0 ? "(none)" : string.Join(", ", modifiers.Select(m => $"{m.Key} ({(m.Value == 0 ? "Major" : "Minor")})")))}; hover name \"{creature.GetHoverName()}\"");
    var label = Engine.Hud.m_huds[creature].m_name;
    var icon = label.transform.Find("SSB_SeasonIcon")?.GetComponent<Image>();
    var rect = icon == null ? null : (RectTransform)icon.transform;
    Console.WriteLine(icon == null || !icon.enabled ? "  icon: not shown" : $"  icon: {icon.sprite!.name} at {rect!.anchoredPosition} size {rect.sizeDelta}, after \"{label.text}\"");
    // These are the renderer's own material copies, where the plug-in writes its texture and
    // colour overrides.
    foreach (var material in creature.transform.Find("Visual")!.GetComponent<Renderer>().materials)
    {
        foreach (var texture in material.textures) Console.WriteLine($"  override: Visual/{material.name} {texture.Key} = {texture.Value.name}");
        foreach (var color in material.colors) Console.WriteLine($"  override: Visual/{material.name} {color.Key} = {color.Value}");
    }
}
return 0;
