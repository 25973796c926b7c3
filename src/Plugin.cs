/*
 * Runs as a BepInEx plug-in. Awake binds the settings and one baseline entry per modifier for each
 * season, checks the SLS API, starts the icon system and the visual catalog, and then applies
 * every Harmony patch in the assembly. RollAfterDelay is a coroutine for one creature. It waits
 * RollDelay seconds and re-checks that this server owns the creature's ZDO and that the ZDO is not
 * yet processed. It then takes chances from the baseline or the ecology layers, rolls once, marks
 * the ZDO processed, asks SLS to add the pick and, only if SLS added it, applies visuals.
 * OnDestroy undoes the patches and releases the icon system, the visuals and the API state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeasonalSLSBridge;

/// <summary>
/// Binds the settings, checks the SLS API and patches the game. A new creature on the server keeps
/// its birth season and, after a delay, gets one seasonal SLS modifier and its visuals.
/// </summary>
[BepInPlugin(Guid,"Seasonal SLS Bridge","1.3.0")]
[BepInDependency("MidnightsFX.StarLevelSystem",BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid="BrameRio.SeasonalSLSBridge";
    internal static Plugin? Instance{get;private set;}
    /// <summary>
    /// Holds the result of the API check in Awake; Awake still patches the game when the check
    /// fails.
    /// </summary>
    internal bool ApiReady{get;private set;}
    internal ConfigEntry<float> GlobalChance=null!,RollDelay=null!,SeasonIconSize=null!,SeasonIconSpacing=null!;
    internal ConfigEntry<string> AllowedPrefabs=null!,ExcludedPrefabs=null!;
    internal ConfigEntry<bool> ShowSeasonTitle=null!,ShowSeasonIcon=null!,BalrondVariants=null!;
    /// <summary>
    /// Maps each season to modifier key to config entry, in sections named
    /// "Baseline.&lt;season&gt;". RollAfterDelay reads the values at roll time, so a changed value
    /// applies to the next roll.
    /// </summary>
    private readonly Dictionary<string,Dictionary<string,ConfigEntry<float>>> _baseline=new();
    private EcologyConfig _ecology=null!;
    private SeasonalVisuals? _visuals;
    private Harmony? _harmony;

    private void Awake()
    {
        Instance=this;
        GlobalChance=Config.Bind("General","GlobalChance",100f,"Chance 0..100 that a new creature rolls a seasonal modifier at all.");
        RollDelay=Config.Bind("General","RollDelaySeconds",2f,"Seconds after the spawn before the roll.");
        AllowedPrefabs=Config.Bind("Filters","AllowedPrefabs","","Comma-separated prefab names that may roll; empty allows every creature.");
        ExcludedPrefabs=Config.Bind("Filters","ExcludedPrefabs","","Comma-separated prefab names that never roll; wins over AllowedPrefabs.");
        foreach(var season in EcologyPolicy.Seasons)_baseline[season]=SeasonalDefaults.ForSeason(season).ToDictionary(p=>p.Key,p=>Config.Bind("Baseline."+season,p.Key,p.Value,
            "Seasonal baseline 0..100: primary entries are absolute percentages, others conditional weights. Used as is when Ecology.Enabled is false; the ecology layers override it."));
        ShowSeasonTitle=Config.Bind("Display","ShowSeasonTitle",true,"Append the birth season's title to creature names.");
        ShowSeasonIcon=Config.Bind("Display","ShowSeasonIcon",true,"Show the birth season's icon after the name on the enemy HUD.");
        SeasonIconSize=Config.Bind("Display","SeasonIconSize",24f,"Icon size, 12..64.");
        SeasonIconSpacing=Config.Bind("Display","SeasonIconSpacing",4f,"Space between the name and the icon, 0..16.");
        BalrondVariants=Config.Bind("Visuals","BalrondVariants",false,"Skeleton and Draugr _Variant_ prefabs use their base prefab's visual catalog rows.");
        _ecology=new EcologyConfig(Config);
        ApiReady=SlsApi.Validate(out var reason);
        // Info is logged only when the API is ready and SlsApi reports no version warning; a
        // failure or a warning logs the reason as a warning.
        if(ApiReady&&!SlsApi.VersionWarning)Logger.LogInfo(reason);else Logger.LogWarning(reason);
        SeasonalIconSystem.Initialize(this);
        _visuals=SeasonalVisuals.Load(this);
        _harmony=new Harmony(Guid);
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    private void OnDestroy()
    {
        // Removes only the patches made under this plug-in's id.
        _harmony?.UnpatchAll(Guid);
        SeasonalIconSystem.Shutdown();
        _visuals?.Dispose();
        SlsApi.Reset();
        // Clears Instance only if it still points here, so a newer instance set by its own Awake
        // is kept.
        if(Instance==this)Instance=null;
    }

    internal void VisualWarning(string message)=>Logger.LogWarning(message);

    /// <summary>
    /// The seasons mod keeps exactly one Season_* global key set; autumn is its "Fall".
    /// </summary>
    internal static string? GetSeason()=>ZoneSystem.instance==null?null:EcologyPolicy.Seasons.FirstOrDefault(s=>ZoneSystem.instance.GetGlobalKey("Season_"+(s=="autumn"?"Fall":s)));

    /// <summary>
    /// True only on the server, for a creature whose view is valid and owned here and has a ZDO;
    /// zdo stays null on every false path.
    /// </summary>
    internal static bool HasAuthority(Character creature,out ZDO? zdo)
    {
        zdo=null;
        if(creature==null||ZNet.instance==null||!ZNet.instance.IsServer())return false;
        var view=creature.GetComponent<ZNetView>();
        if(view==null||!view.IsValid()||!view.IsOwner())return false;
        zdo=view.GetZDO();
        return zdo!=null;
    }

    /// <summary>
    /// Players never roll; the other prefabs are filtered by name through the two filter settings.
    /// </summary>
    internal bool Eligible(Character creature)=>creature!=null&&!creature.IsPlayer()&&SeasonalPolicy.PrefabAllowed(Utils.GetPrefabName(creature.gameObject),AllowedPrefabs.Value,ExcludedPrefabs.Value);

    /// <summary>
    /// The delay lets the creature finish spawning. The processed flag is set before SLS is asked,
    /// so a refused or empty roll is not repeated.
    /// </summary>
    internal IEnumerator RollAfterDelay(Character creature,string season,Vector3 position,string prefab)
    {
        // The delay is read when the coroutine starts, so a later change only affects creatures
        // spawned after it.
        yield return new WaitForSeconds(RollDelay.Value);
        // Stops if the creature was destroyed during the wait, authority was lost, or the ZDO is
        // already processed, for example saved data reloaded with the flag set.
        if(creature==null||!HasAuthority(creature,out var zdo)||zdo!.GetBool(Guid+".processed",false))yield break;
        // Without a world generator the biome is the empty string, and that string goes on to the
        // ecology resolve and the log lines.
        var biome=WorldGenerator.instance==null?"":WorldGenerator.instance.GetBiome(position).ToString();
        var affinity=EcologyDefaults.Affinity(prefab);
        // Copies the live baseline values into a new dictionary, which TryResolve receives as its
        // input.
        IDictionary<string,float> chances=_baseline[season].ToDictionary(p=>p.Key,p=>p.Value.Value);
        if(_ecology.Enabled.Value)
        {
            // A resolve error logs and stops before the processed flag is set.
            if(!_ecology.TryResolve(season,biome,prefab,chances,out affinity,out var resolved,out var error)){Logger.LogError($"No seasonal roll for {prefab}: {error}");yield break;}
            chances=resolved;
        }
        var fallback=SeasonalDefaults.FallbackModifier(season);
        if(_ecology.LogDecisions.Value)Logger.LogInfo(EcologyPolicy.Describe(season,biome,prefab,affinity,chances,GlobalChance.Value,fallback));
        // UnityEngine.Random.value is passed in as the random source, and the fallback modifier
        // goes to the roll as well as to the decision log.
        var pick=SeasonalPolicy.Roll(season,chances,GlobalChance.Value,()=>UnityEngine.Random.value,fallback);
        zdo.Set(Guid+".processed",true);
        if(pick==null)yield break;
        var added=SlsApi.TryAdd(creature,pick,out var detail);
        Logger.LogInfo($"{prefab} ({season}, {biome}): {pick}: {detail}");
        // Visuals are applied only when SLS accepted the modifier and a catalog was loaded.
        if(added)_visuals?.Apply(creature,season,prefab,BalrondVariants.Value);
    }
}
