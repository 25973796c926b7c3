/*
 * Chooses which SLS modifier, if any, a creature gets for a season, and builds seasonal display
 * names. Roll checks that the season profile is valid, then applies a global percent gate. It then
 * walks the season's primary modifiers, and after that every other category entry. Chance values
 * are clamped to 0..100 before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeasonalSLSBridge;

internal static class SeasonalPolicy
{
    /// <summary>
    /// Maps each modifier name to the integer category that SlsApi passes to SLS. Keys are
    /// case-sensitive, and Add throws on a duplicate, so each name appears once.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string,int> Categories=BuildCategories();
    private static Dictionary<string,int> BuildCategories()
    {
        var map=new Dictionary<string,int>(StringComparer.Ordinal);
        foreach(var n in new[]{"Brutal","ElementalChaos","Fire","Frost","Poison","Lightning","Splitter","SoulEater","ResistPierce","ResistSlash","ResistBlunt"})map.Add(n,0);
        foreach(var n in new[]{"ResistFire","ResistFrost","ResistPoison","ResistSpirit","FireNova","PoisonNova","Lootbags","Alert","Big","Fast","StaminaDrain","Evolving","EitrDrain"})map.Add(n,1);
        return map;
    }
    internal static float Percent(float value)=>float.IsNaN(value)||float.IsInfinity(value)?0:Math.Max(0,Math.Min(100,value));
    internal static string[] Primary(string season)=>season switch{
        "winter" => new[]{"Frost"},
        "spring" => new[]{"Poison","ElementalChaos"},
        "summer" => new[]{"Fire","Lightning"},
        "autumn" => new[]{"Lightning","Poison","ElementalChaos"},
        _ => Array.Empty<string>()};
    /// <summary>
    /// A profile is valid only for a known season whose primary chances total at most 100, so the
    /// primary walk in Roll fits inside its 0..100 roll.
    /// </summary>
    internal static bool ValidProfile(string season,IDictionary<string,float> chances)=>Primary(season).Length>0&&Primary(season).Sum(n=>Chance(chances,n))<=100;
    private static float Chance(IDictionary<string,float> chances,string name)=>chances.TryGetValue(name,out var value)?Percent(value):0;
    /// <summary>
    /// Keeps the random value below 1, so a roll times 100 stays under 100. A global of 100
    /// therefore always passes the gate and 0 never does.
    /// </summary>
    private static double Unit(Func<float> random)=>Math.Max(0,Math.Min(0.999999999,random()));
    internal static string? Roll(string season,IDictionary<string,float> chances,float global,Func<float> random,string? fallback=null)
    {
        if(!ValidProfile(season,chances)||Unit(random)*100>=Percent(global))return null;
        var primary=Primary(season);
        var primaryRoll=Unit(random)*100;
        // This is a cumulative walk. For summer with Fire 10 and Lightning 5, a roll of 12 leaves
        // 2 after Fire and -3 after Lightning, so Lightning is returned.
        foreach(var name in primary){primaryRoll-=Chance(chances,name);if(primaryRoll<0)return name;}
        var eligible=Categories.Keys.Where(n=>!primary.Contains(n)).OrderBy(n=>n,StringComparer.Ordinal).ToArray();
        var normalTotal=eligible.Sum(n=>(double)Chance(chances,n));
        // The roll is scaled by at least 100. When the other chances total under 100, the
        // remainder is a no-pick chance; above 100, they share the roll in proportion.
        var roll=Unit(random)*Math.Max(100,normalTotal);
        foreach(var name in eligible){roll-=Chance(chances,name);if(roll<0)return name;}
        // The fallback is returned only when it names a category-1 entry.
        return fallback!=null&&Categories.TryGetValue(fallback,out var category)&&category==1?fallback:null;
    }
    internal static bool PrefabAllowed(string prefab,string allowed,string excluded)
    {
        if(string.IsNullOrWhiteSpace(prefab))return false;
        if(InList(prefab,"Haldor,Hildir,BogWitch")||InList(prefab,excluded))return false;
        return string.IsNullOrWhiteSpace(allowed)||InList(prefab,allowed);
    }
    /// <summary>
    /// Entries are trimmed and compared case-insensitively. A null list gives one empty entry,
    /// which never matches a non-blank prefab.
    /// </summary>
    private static bool InList(string prefab,string? list)=>(list??"").Split(',').Any(n=>string.Equals(n.Trim(),prefab,StringComparison.OrdinalIgnoreCase));
    internal static string AppendTitle(string name,string season)
    {
        var title=Title(season);
        // Does not append when the name already ends with a space and the title, so repeated calls
        // do not stack titles.
        return string.IsNullOrEmpty(name)||title==null||name.EndsWith(" "+title,StringComparison.Ordinal)?name:name+" "+title;
    }
    internal static string? Title(string season)=>season switch{"winter"=>"Vetrbarn","spring"=>"Várbarn","summer"=>"Sumarbarn","autumn"=>"Haustbarn",_=>null};
}
