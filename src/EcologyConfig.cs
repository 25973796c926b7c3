/*
 * Binds the configuration for season-, biome- and affinity-dependent modifier chances, and
 * supplies the default values for every generated key. EcologyConfig's constructor binds two
 * switches, one biome patch per season and biome, one affinity patch per season and affinity, one
 * habitat limit per biome, and per-prefab sections for each name listed in PrefabProfiles.
 * EcologyDefaults provides the default patch strings and the built-in prefab-to-affinity table. At
 * roll time TryResolve picks the creature's affinity and collects the four patch strings that
 * apply to it. It then passes them, with the seasonal baseline, to EcologyPolicy.TryResolve, which
 * merges them into one chance table.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeasonalSLSBridge;

// Global enable/logging plus generated section-and-season keys; optional prefab registry.
internal sealed class EcologyConfig
{
    /// <summary>
    /// Read by callers; the constructor binds it, and TryResolve itself never checks it.
    /// </summary>
    internal readonly ConfigEntry<bool> Enabled;
    internal readonly ConfigEntry<bool> LogDecisions;
    /// <summary>
    /// Keyed "season/biome", "season/affinity" and plain biome name respectively; TryResolve
    /// indexes them directly, so every key it builds must have been bound here.
    /// </summary>
    private readonly Dictionary<string, ConfigEntry<string>> _biomes = new(), _affinities = new(), _limits = new();
    /// <summary>
    /// Case-insensitive, so "fenring" in the list and a prefab named "Fenring" share one profile,
    /// and listing both counts as a duplicate.
    /// </summary>
    private readonly Dictionary<string, PrefabProfile> _prefabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set during construction when any PrefabProfiles entry is rejected; only the last rejected
    /// entry's message survives, and while it is set every TryResolve call fails.
    /// </summary>
    private readonly string _registryError;
    /// <summary>
    /// One bound Affinity entry plus one patch entry per season, keyed by the lowercase season
    /// name.
    /// </summary>
    private sealed class PrefabProfile { internal ConfigEntry<string> Affinity; internal readonly Dictionary<string, ConfigEntry<string>> Seasons = new(); }

    internal EcologyConfig(ConfigFile config)
    {
        Enabled = config.Bind("Ecology", nameof(Enabled), true, "Enable contextual ecology for NEW creatures. False uses the original 1.2 seasonal probability profiles.");
        LogDecisions = config.Bind("Diagnostics", "LogEcologyDecisions", false, "Log birth context, resolved affinity and actual selection percentages (including secondary weighting and global gate).");
        foreach (var season in EcologyPolicy.Seasons)
        {
            // Each key is bound in a section per season; EcologyDefaults.BiomePatch supplies the
            // default text, which is empty for pairs it does not list.
            foreach (var biome in EcologyPolicy.Biomes) _biomes.Add(season + "/" + biome, config.Bind($"Ecology.Biome.{season}", biome, EcologyDefaults.BiomePatch(season, biome), "Overrides to the seasonal baseline. Modifier=number; Modifier=number. Primary entries are absolute percentages; others are conditional weights. Empty inherits. Zero disables in this layer; later explicit overrides may enable it."));
            // Iterating the enum binds a key for every affinity value, so the "season/affinity"
            // lookup in TryResolve cannot miss for a defined affinity.
            foreach (CreatureAffinity affinity in Enum.GetValues(typeof(CreatureAffinity))) _affinities.Add(season + "/" + affinity, config.Bind($"Ecology.Affinity.{season}", affinity.ToString(), EcologyDefaults.AffinityPatch(season, affinity), "Explicit overrides after the biome profile. One affinity per creature; no stacking. Same percentage/weight semantics as biome profiles."));
        }
        foreach (var biome in EcologyPolicy.Biomes) _limits.Add(biome, config.Bind("Ecology.HabitatLimits", biome, EcologyDefaults.HabitatLimits(biome), "Upper limits after biome and affinity rules, before explicit prefab overrides. Only Poison, PoisonNova, ElementalChaos. Natural Poison affinity bypasses Poison/PoisonNova limits, but never the Chaos limit. Same percentage/weight units as the seasonal pool."));

        // The list is read only here, so prefab sections appear or disappear only when a new
        // EcologyConfig is built.
        var rawList = config.Bind("Ecology", "PrefabProfiles", "", "Optional comma-separated exact prefab names. Restart after editing this list; configure the generated [Prefab.Name] sections. Unlisted creatures use built-in or Neutral affinity.");
        // Splitting on commas, trimming and dropping empty pieces turns "Fenring, ,Blob" into the
        // two names Fenring and Blob.
        foreach (string prefab in rawList.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
        {
            // Names may contain only letters, digits, underscore, hyphen and dot; a rejected entry
            // gets no section but the valid entries around it are still registered.
            if (prefab.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') || _prefabs.ContainsKey(prefab)) { _registryError = "Invalid or duplicate Ecology.PrefabProfiles entry: " + prefab; continue; }
            // The "Prefab." prefix puts each listed creature in its own config section.
            var prefabProfile = new PrefabProfile { Affinity = config.Bind("Prefab." + prefab, "Affinity", "Default", "Default keeps the built-in affinity. Or choose exactly one: Neutral, Cold, Fire, Poison, Spirit, Arcane.") };
            // Empty defaults mean a listed prefab inherits everything until its season keys are
            // filled in.
            foreach (var season in EcologyPolicy.Seasons) prefabProfile.Seasons.Add(season, config.Bind("Prefab." + prefab, season, "", "Final explicit overrides for this prefab and season, after habitat limits. Modifier=number; Modifier=number. Empty inherits. Does not override creature filters."));
            _prefabs.Add(prefab, prefabProfile);
        }
    }

    /// <summary>
    /// Returns false, with a message in error and chances left null, when the registry is broken,
    /// the season or biome is unknown, the prefab's affinity text is unrecognised, or the merge in
    /// EcologyPolicy fails.
    /// </summary>
    internal bool TryResolve(string season, string biome, string prefab, IDictionary<string, float> baseline,
        out CreatureAffinity affinity, out Dictionary<string, float> chances, out string error)
    {
        // The built-in affinity is the starting value, and it is still set in the out parameter
        // even when the call fails.
        affinity = EcologyDefaults.Affinity(prefab); chances = null; error = _registryError;
        if (error != null) return false;
        // This check runs before the dictionary lookups below, which would otherwise throw on a
        // key that was never bound.
        if (!EcologyPolicy.Seasons.Contains(season) || !EcologyPolicy.Biomes.Contains(biome))
        { error = "Unknown season or biome; no ecological roll performed."; return false; }
        var prefabPatch = "";
        // Only prefabs named in PrefabProfiles can override affinity or add a final patch; all
        // others keep their built-in or Neutral affinity and use an empty prefab patch.
        if (prefab != null && _prefabs.TryGetValue(prefab, out var p))
        {
            string raw = p.Affinity.Value.Trim();
            // "Default" in any case keeps the built-in affinity; any other text must match an enum
            // name, so "cold " selects Cold while "Ice" fails.
            if (!string.Equals(raw, "Default", StringComparison.OrdinalIgnoreCase) && !EcologyPolicy.TryAffinity(p.Affinity.Value, out affinity))
            { error = "Unknown affinity for " + prefab + ": " + p.Affinity.Value; return false; }
            prefabPatch = p.Seasons[season].Value;
        }
        // The affinity patch is looked up after any override, so a prefab reassigned to Fire uses
        // the Fire rules for the season.
        return EcologyPolicy.TryResolve(season, biome, affinity, baseline, _biomes[season + "/" + biome].Value,
            _affinities[season + "/" + affinity].Value, _limits[biome].Value, prefabPatch, out chances, out error);
    }
}

internal static class EcologyDefaults
{
    /// <summary>
    /// Lookup is case-insensitive; prefabs not listed resolve to Neutral.
    /// </summary>
    private static readonly Dictionary<string, CreatureAffinity> Creatures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Fenring"]=CreatureAffinity.Cold,["Hatchling"]=CreatureAffinity.Cold,["Surtling"]=CreatureAffinity.Fire,
        ["Fenring_Cultist"]=CreatureAffinity.Fire,["Blob"]=CreatureAffinity.Poison,["BlobElite"]=CreatureAffinity.Poison,
        ["Leech"]=CreatureAffinity.Poison,["Wraith"]=CreatureAffinity.Spirit,["Skeleton"]=CreatureAffinity.Spirit,
        ["Skeleton_Poison"]=CreatureAffinity.Poison,["Draugr"]=CreatureAffinity.Spirit,["Draugr_Ranged"]=CreatureAffinity.Spirit,
        ["Draugr_Elite"]=CreatureAffinity.Spirit,["GoblinShaman"]=CreatureAffinity.Arcane,["DvergerMage"]=CreatureAffinity.Arcane
    };
    /// <summary>
    /// Keys join a lowercase season and a biome with "/", matching the format BiomePatch builds.
    /// </summary>
    private static readonly Dictionary<string, string> BiomeRules = new()
    {
        ["winter/Meadows"]="Frost=55; ResistFrost=25",["winter/BlackForest"]="Frost=65; ResistFrost=35",["winter/Swamp"]="Frost=25; ResistFrost=15",
        ["winter/Mountain"]="Frost=90; ResistFrost=80",["winter/DeepNorth"]="Frost=90; ResistFrost=100",["winter/Plains"]="Frost=45; ResistFrost=25",
        ["winter/Mistlands"]="Frost=45; ElementalChaos=20; ResistFrost=35",["winter/AshLands"]="Frost=5; Fire=50; ResistFire=50; ResistFrost=5",
        ["winter/Ocean"]="Frost=35; ResistFrost=40",["spring/Meadows"]="Poison=1; ElementalChaos=25; PoisonNova=0.5",
        ["spring/BlackForest"]="Poison=5; ElementalChaos=25; PoisonNova=2",["spring/Swamp"]="Poison=75; ElementalChaos=5; PoisonNova=30; ResistPoison=35",
        ["spring/Mountain"]="Poison=0.2; ElementalChaos=5; PoisonNova=0.1",["spring/DeepNorth"]="Poison=0.1; ElementalChaos=8; PoisonNova=0.1",
        ["spring/Plains"]="Poison=15; ElementalChaos=10; PoisonNova=5",["spring/Mistlands"]="Poison=15; ElementalChaos=60; EitrDrain=20",
        ["spring/AshLands"]="Poison=1; ElementalChaos=15; Fire=30; ResistFire=20",["spring/Ocean"]="Poison=3; ElementalChaos=10",
        ["summer/Meadows"]="Fire=55; Lightning=10",["summer/BlackForest"]="Fire=60; Lightning=15",["summer/Swamp"]="Fire=35; Lightning=15; Poison=10; PoisonNova=10",
        ["summer/Mountain"]="Fire=5; Lightning=10; Frost=40; ResistFrost=50",["summer/DeepNorth"]="Fire=2; Lightning=10; Frost=50; ResistFrost=60",
        ["summer/Plains"]="Fire=75; Lightning=15; Fast=30",["summer/Mistlands"]="Fire=40; Lightning=20; ElementalChaos=25; EitrDrain=15",
        ["summer/AshLands"]="Fire=90; Lightning=5; ResistFire=60",["summer/Ocean"]="Fire=25; Lightning=25",
        ["autumn/Meadows"]="Lightning=25; Poison=1; ElementalChaos=20; PoisonNova=0.5",["autumn/BlackForest"]="Lightning=35; Poison=5; ElementalChaos=20",
        ["autumn/Swamp"]="Lightning=25; Poison=55; ElementalChaos=10; PoisonNova=25",["autumn/Mountain"]="Lightning=45; Poison=0.2; ElementalChaos=5",
        ["autumn/DeepNorth"]="Lightning=50; Poison=0.1; ElementalChaos=8",["autumn/Plains"]="Lightning=50; Poison=15; ElementalChaos=15",
        ["autumn/Mistlands"]="Lightning=35; Poison=10; ElementalChaos=45",["autumn/AshLands"]="Lightning=45; Poison=1; ElementalChaos=15; Fire=40; ResistFire=30",
        ["autumn/Ocean"]="Lightning=40; Poison=3; ElementalChaos=10"
    };
    /// <summary>
    /// Neutral has no entries here, so its default affinity patch is empty and it inherits the
    /// biome result unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> AffinityRules = new()
    {
        ["winter/Cold"]="Frost=95; ResistFrost=80; Fire=0.5; FireNova=0.5; Poison=0.1; PoisonNova=0.1",
        ["spring/Cold"]="Poison=0.1; ElementalChaos=10; PoisonNova=0.1; Frost=80; ResistFrost=80; Fire=0.5; FireNova=0.5",
        ["summer/Cold"]="Fire=2; Lightning=10; FireNova=0.5; Frost=80; ResistFrost=80; Poison=0.1; PoisonNova=0.1",
        ["autumn/Cold"]="Lightning=20; Poison=0.1; ElementalChaos=10; Frost=80; ResistFrost=80; PoisonNova=0.1; Fire=0.5; FireNova=0.5",
        ["winter/Fire"]="Frost=1; Fire=80; ResistFire=80; FireNova=20; Poison=0.2; PoisonNova=0.2",
        ["spring/Fire"]="Poison=0.5; ElementalChaos=10; PoisonNova=0.2; Fire=80; ResistFire=80; Frost=1",
        ["summer/Fire"]="Fire=90; Lightning=5; ResistFire=80; Frost=1; Poison=0.2; PoisonNova=0.2",
        ["autumn/Fire"]="Lightning=35; Poison=0.5; ElementalChaos=10; Fire=80; ResistFire=80; Frost=1; PoisonNova=0.2",
        ["winter/Poison"]="Frost=15; Poison=80; PoisonNova=40; ResistPoison=50",
        ["spring/Poison"]="Poison=85; ElementalChaos=5; PoisonNova=40; ResistPoison=50",
        ["summer/Poison"]="Fire=15; Lightning=5; Poison=80; PoisonNova=40; ResistPoison=50",
        ["autumn/Poison"]="Lightning=15; Poison=70; ElementalChaos=5; PoisonNova=40; ResistPoison=50",
        ["winter/Spirit"]="Frost=45; Poison=0.5; PoisonNova=0.2; ElementalChaos=10; SoulEater=30; ResistSpirit=60",
        ["spring/Spirit"]="Poison=1; ElementalChaos=15; PoisonNova=0.2; SoulEater=30; ResistSpirit=60",
        ["summer/Spirit"]="Fire=25; Lightning=15; Poison=0.5; PoisonNova=0.2; ElementalChaos=15; SoulEater=30; ResistSpirit=60",
        ["autumn/Spirit"]="Lightning=35; Poison=1; ElementalChaos=20; PoisonNova=0.2; SoulEater=40; ResistSpirit=60",
        ["winter/Arcane"]="Frost=60; ElementalChaos=50; EitrDrain=25",
        ["spring/Arcane"]="Poison=5; ElementalChaos=70; EitrDrain=25",
        ["summer/Arcane"]="Fire=35; Lightning=25; ElementalChaos=70; EitrDrain=25",
        ["autumn/Arcane"]="Lightning=20; Poison=5; ElementalChaos=65; EitrDrain=25"
    };
    /// <summary>
    /// A null prefab name is handled explicitly and yields Neutral instead of a lookup exception.
    /// </summary>
    internal static CreatureAffinity Affinity(string prefab)
    { CreatureAffinity a; return prefab != null && Creatures.TryGetValue(prefab, out a) ? a : CreatureAffinity.Neutral; }
    internal static string BiomePatch(string season, string biome) { string v; return BiomeRules.TryGetValue(season + "/" + biome, out v) ? v : ""; }
    internal static string AffinityPatch(string season, CreatureAffinity affinity) { string v; return AffinityRules.TryGetValue(season + "/" + affinity, out v) ? v : ""; }
    /// <summary>
    /// Only Poison, PoisonNova and ElementalChaos appear, the three names the habitat layer
    /// accepts; an unknown biome gets an empty limit.
    /// </summary>
    internal static string HabitatLimits(string biome) => biome switch
    {
        "Meadows" => "Poison=1; PoisonNova=0.5", "BlackForest" => "Poison=5; PoisonNova=2",
        "Swamp" => "Poison=85; PoisonNova=40; ElementalChaos=30", "Mountain" => "Poison=0.2; PoisonNova=0.1; ElementalChaos=5",
        "DeepNorth" => "Poison=0.1; PoisonNova=0.1; ElementalChaos=10", "Plains" => "Poison=20; PoisonNova=8; ElementalChaos=20",
        "Mistlands" => "Poison=25; PoisonNova=10; ElementalChaos=75", "AshLands" => "Poison=1; PoisonNova=0.5; ElementalChaos=20",
        "Ocean" => "Poison=3; PoisonNova=1; ElementalChaos=10", _ => ""
    };
}
