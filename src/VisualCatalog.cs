/*
 * Loads a tab-separated catalog that describes which texture or colour file drives each creature
 * renderer material property. It also decides which seasonal variant scopes apply to a creature's
 * SLS modifiers. Read validates every row strictly and throws on the first bad or conflicting row,
 * so a catalog is either complete or not loaded. Find looks up a prefab's slots, optionally
 * reusing a base skeleton or draugr entry for variant prefabs. CandidateVariants orders modifiers
 * and expands each one into its scopes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SeasonalSLSBridge;

internal sealed class VisualSlot
{
    internal string Prefab=null!;
    internal string Folder=null!;
    internal string RendererPath=null!;
    internal string Material=null!;
    internal string File=null!;
    internal string VanillaHash=null!;
    internal string Property=null!;
    internal bool Linear;
    internal int Slot;
    /// <summary>
    /// The file extension alone decides between a colour file and a texture.
    /// </summary>
    internal bool IsColor=>File.EndsWith(".color",StringComparison.OrdinalIgnoreCase);
}

internal sealed class VisualCatalog
{
    private readonly Dictionary<string,List<VisualSlot>> _creatures=new(StringComparer.Ordinal);
    internal IReadOnlyList<VisualSlot> Find(string? prefab,bool balrondVariants=false)
    {
        if(prefab==null)return Array.Empty<VisualSlot>();
        if(_creatures.TryGetValue(prefab,out var slots))return slots;
        var variant=prefab.IndexOf("_Variant_",StringComparison.Ordinal);
        // The index plus 9 skips the nine-character "_Variant_" marker and requires at least one
        // character after it. For example, "Skeleton_Variant_2" falls back to the "Skeleton"
        // entry.
        if(balrondVariants&&variant>0&&variant+9<prefab.Length&&SafeName(prefab))
        {
            var baseName=prefab[..variant];
            if((baseName=="Skeleton"||baseName.StartsWith("Skeleton_",StringComparison.Ordinal)||
                baseName=="Draugr"||baseName.StartsWith("Draugr_",StringComparison.Ordinal))&&
               _creatures.TryGetValue(baseName,out var shared))return shared;
        }
        return Array.Empty<VisualSlot>();
    }
    /// <summary>
    /// Allows only letters, digits, underscore, dot and hyphen, and rejects "." and "..", so a name
    /// can be used as a path segment.
    /// </summary>
    internal static bool SafeName(string name)=>!string.IsNullOrWhiteSpace(name)&&Regex.IsMatch(name,@"^[a-zA-Z0-9_.-]+$")&&name!="."&&name!="..";
    internal static VisualCatalog Read(string path)
    {
        var catalog=new VisualCatalog();
        var slotsSeen=new HashSet<string>(StringComparer.Ordinal);
        var folderHashes=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(var raw in File.ReadLines(path))if(!string.IsNullOrWhiteSpace(raw)&&!raw.StartsWith("#",StringComparison.Ordinal))
        {
            var f=raw.Split('\t');
            // Columns are prefab, renderer path, slot 0..63, material, file, 64-hex vanilla hash
            // and property, followed by an optional linear flag (0 or 1) and an optional folder.
            // The renderer path must be relative and must not contain backslashes or "." or ".."
            // segments.
            if((f.Length!=7&&f.Length!=8&&f.Length!=9)||
                !SafeName(f[0])||!int.TryParse(f[2],out var slot)||slot<0||slot>63||
                !SafeName(f[4])||(!f[4].EndsWith(".png",StringComparison.OrdinalIgnoreCase)&&!f[4].EndsWith(".color",StringComparison.OrdinalIgnoreCase))||
                !Regex.IsMatch(f[5],"^[a-fA-F0-9]{64}$")||!Regex.IsMatch(f[6],"^_[a-zA-Z0-9_]+$")||
                (f.Length>=8&&f[7]!="0"&&f[7]!="1")||(f.Length==9&&!SafeName(f[8]))||
                string.IsNullOrWhiteSpace(f[3])||f[1].StartsWith("/",StringComparison.Ordinal)||f[1].Contains("\\")||
                f[1].Split('/').Any(s=>s==".."||s=="."))
                throw new InvalidDataException("Invalid visual catalog row: "+raw);
            // A prefab, renderer, slot and property combination may appear only once.
            var key=f[0]+"/"+f[1]+"/"+slot+"/"+f[6];
            if(!slotsSeen.Add(key))throw new InvalidDataException("Duplicate renderer slot: "+key);
            if(!catalog._creatures.TryGetValue(f[0],out var slots))catalog._creatures[f[0]]=slots=new List<VisualSlot>();
            // The same file under one prefab must always carry the same vanilla hash.
            if(slots.Any(e=>e.File==f[4]&&!string.Equals(e.VanillaHash,f[5],StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Conflicting vanilla hashes for "+f[0]+"/"+f[4]);
            // Without a ninth column, the prefab name serves as the folder. Prefabs that name a
            // shared folder must then agree on each file's hash.
            var folder=f.Length==9?f[8]:f[0];
            var folderKey=folder+"/"+f[4];
            if(folderHashes.TryGetValue(folderKey,out var existing)&&!string.Equals(existing,f[5],StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Conflicting shared-folder hashes: "+folderKey);
            folderHashes[folderKey]=f[5];
            slots.Add(new(){Prefab=f[0],Folder=folder,RendererPath=f[1],Slot=slot,Material=f[3],File=f[4],VanillaHash=f[5],Property=f[6],Linear=f.Length>=8&&f[7]=="1"});
        }
        return catalog;
    }
    internal static IEnumerable<string> Candidates(string season,IDictionary<string,int>? modifiers)
    {
        if(modifiers==null)return Array.Empty<string>();
        var primary=SeasonalPolicy.Primary(season);
        // Keeps a modifier only when its stored value equals its category and it has at least one
        // scope.
        return modifiers.Where(p=>SeasonalPolicy.Categories.TryGetValue(p.Key,out var type)&&type==p.Value&&VariantScopes(season,p.Key).Any())
            .OrderBy(p=>p.Key!="Big"&&ElementScope(p.Key)!=null?0:p.Key=="SoulEater"?1:p.Key=="Brutal"?2:p.Key=="Big"?3:4)
            .ThenBy(p=>Array.IndexOf(primary,p.Key)is>=0 and var index?index:int.MaxValue)
            .ThenBy(p=>p.Key,StringComparer.Ordinal)
            .Select(p=>p.Key);
    }
    internal static IEnumerable<KeyValuePair<string,string>> CandidateVariants(string season,IDictionary<string,int>? modifiers)=>
        Candidates(season,modifiers).SelectMany(modifier=>VariantScopes(season,modifier).Select(scope=>new KeyValuePair<string,string>(modifier,scope)));
    internal static IEnumerable<string> VariantScopes(string season,string modifier)
    {
        // SoulEater and Brutal always map only to "generic", whatever the season.
        if(modifier=="SoulEater"||modifier=="Brutal"){yield return "generic";yield break;}
        if(!SeasonalPolicy.Categories.ContainsKey(modifier??""))yield break;
        var knownSeason=SeasonalPolicy.Title(season)!=null;if(knownSeason)yield return season;
        var element=ElementScope(modifier);
        // The element scope is not repeated when it equals the season. For Poison in spring this
        // yields spring, then autumn; in winter it yields winter, spring, autumn.
        if(element!=null&&(!knownSeason||element!=season))yield return element;
        if((modifier=="Lightning"||modifier=="Poison"||modifier=="ElementalChaos"||modifier=="PoisonNova")&&season!="autumn")yield return "autumn";
    }
    private static string? ElementScope(string modifier)=>modifier switch{
        "Frost"or"Big" => "winter","Poison"or"ElementalChaos"or"PoisonNova" => "spring",
        "Fire"or"Lightning"or"FireNova" => "summer",_ => null};
}
