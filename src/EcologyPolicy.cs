/*
 * Merges layered text patches over a seasonal baseline and turns the result into per-modifier
 * selection percentages. Patches are "Name=value; Name=value" strings whose names are matched
 * against SeasonalPolicy.Categories. TryResolve applies the biome, affinity, habitat-limit and
 * prefab layers in that order. SelectionProbabilities spreads the chances of the merged table
 * across primary and secondary modifiers. Describe formats those chances for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SeasonalSLSBridge;

// Layered overrides: biome -> affinity -> habitat limits -> explicit prefab.
// Primary percentages are absolute; secondary values are conditional weights.
internal static class EcologyPolicy
{
    /// <summary>
    /// Lowercase and compared case-sensitively by Contains, so "Winter" is rejected.
    /// </summary>
    internal static readonly string[] Seasons = { "winter", "spring", "summer", "autumn" };
    internal static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };

    internal static bool TryParsePatch(string text, out Dictionary<string, float> patch, out string error)
    {
        // A null, empty or whitespace patch succeeds with an empty dictionary, which is how a
        // layer inherits everything.
        patch = new Dictionary<string, float>(StringComparer.Ordinal); error = null; if (string.IsNullOrWhiteSpace(text)) return true;
        foreach (var raw in text.Split(';')) { if (string.IsNullOrWhiteSpace(raw)) continue;
            // A piece without exactly one "=" gets a null name, and the short-circuit below then
            // never reads parts[1]; a matched name takes its casing from
            // SeasonalPolicy.Categories.
            var parts = raw.Split('='); string name = parts.Length == 2 ? SeasonalPolicy.Categories.Keys.FirstOrDefault(n => string.Equals(n, parts[0].Trim(), StringComparison.OrdinalIgnoreCase)) : null;
            // Values must parse with a decimal point and lie within 0 to 100 inclusive, so
            // "Fire=0,5" and "Fire=120" fail; because names are canonicalised first, "fire=1;
            // Fire=2" counts as a duplicate.
            if (name == null || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 100f || patch.ContainsKey(name))
            { error = "Invalid or duplicate modifier assignment: '" + raw + "'. Use Modifier=0..100, separated by semicolons (decimal point)."; patch.Clear(); return false; }
            patch.Add(name, value); }
        return true;
    }

    internal static bool TryAffinity(string value, out CreatureAffinity affinity)
    {
        // Matches enum names only, trimmed and case-insensitive; a null value matches nothing and
        // falls through to Neutral with false.
        foreach (CreatureAffinity known in Enum.GetValues(typeof(CreatureAffinity))) if (string.Equals(known.ToString(), value?.Trim(), StringComparison.OrdinalIgnoreCase)) { affinity = known; return true; }
        affinity = CreatureAffinity.Neutral; return false;
    }

    internal static bool TryResolve(string season, string biome, CreatureAffinity affinity, IDictionary<string, float> baseline,
        string biomePatch, string affinityPatch, string habitatLimits, string prefabPatch, out Dictionary<string, float> chances, out string error)
    {
        chances = null; error = null;
        // Enum.IsDefined rejects cast integers that are not declared affinity values.
        if (!Seasons.Contains(season) || !Biomes.Contains(biome) || !Enum.IsDefined(typeof(CreatureAffinity), affinity)) { error = "Unknown season, biome or affinity."; return false; }
        if (baseline == null || baseline.Any(p => !SeasonalPolicy.Categories.ContainsKey(p.Key) || float.IsNaN(p.Value) || float.IsInfinity(p.Value) || p.Value < 0f || p.Value > 100f))
        { error = "Seasonal baseline must contain known modifiers with finite values between 0 and 100."; return false; }
        // Copying keeps the caller's baseline unchanged while the layers overwrite entries.
        var pool = new Dictionary<string, float>(baseline, StringComparer.Ordinal);
        // Order matters: habitat limits cap only what biome and affinity produced, and the prefab
        // patch comes last, so it can raise a value above a habitat limit.
        string[] patches = { biomePatch, affinityPatch, habitatLimits, prefabPatch };
        string[] layers = { "Biome", "Affinity", "HabitatLimits", "Prefab" };
        for (int i = 0; i < patches.Length; i++)
        {
            // The layer name is prefixed to the parser's message, for example "Prefab: Invalid or
            // duplicate ...".
            if (!TryParsePatch(patches[i], out var one, out error)) { error = layers[i] + ": " + error; return false; }
            if (i == 2 && one.Keys.Any(n => n != "Poison" && n != "PoisonNova" && n != "ElementalChaos")) { error = "HabitatLimits only accepts Poison, PoisonNova and ElementalChaos."; return false; }
            // Other layers overwrite; the limits layer keeps the smaller value, treating a missing
            // entry as 0, so spring Swamp Poison=75 under the limit 85 stays 75, while a limit for
            // an absent name adds it as 0; a Poison-affinity creature skips only the Poison and
            // PoisonNova caps, never ElementalChaos.
            foreach (var kv in one) if (i != 2) pool[kv.Key] = kv.Value;
                else if (affinity != CreatureAffinity.Poison || (kv.Key != "Poison" && kv.Key != "PoisonNova")) pool[kv.Key] = Math.Min(pool.TryGetValue(kv.Key, out var previous) ? previous : 0f, kv.Value);
        }
        // SeasonalPolicy.ValidProfile must accept the merged pool; a rejected pool is reported,
        // not rescaled.
        if (!SeasonalPolicy.ValidProfile(season, pool)) { error = "Effective primary percentages exceed 100; profile rejected without normalization."; return false; }
        chances = pool; return true;
    }

    internal static Dictionary<string, double> SelectionProbabilities(string season, IDictionary<string, float> chances, float global, string fallback = null)
    {
        // An invalid profile yields an empty result, which Describe reports as none=100.
        var result = new Dictionary<string, double>(); if (!SeasonalPolicy.ValidProfile(season, chances)) return result;
        var primary = SeasonalPolicy.Primary(season); double gate = SeasonalPolicy.Percent(global) / 100.0;
        double primarySum = primary.Sum(n => chances.TryGetValue(n, out var v) ? SeasonalPolicy.Percent(v) : 0d);
        double secondaryWeight = SeasonalPolicy.Categories.Keys.Where(n => !primary.Contains(n)).Sum(n => chances.TryGetValue(n, out var v) ? SeasonalPolicy.Percent(v) : 0d);
        foreach (var n in SeasonalPolicy.Categories.Keys)
        {
            double share = chances.TryGetValue(n, out var raw) ? SeasonalPolicy.Percent(raw) : 0.0;
            // Primary values are used directly; secondary weights share what primaries leave, with
            // at least 100 as divisor, so primaries summing to 60 and weights 20 and 30 give 8 and
            // 12; the gate then scales everything.
            result[n] = gate * (primary.Contains(n) ? share : (100.0 - primarySum) * share / Math.Max(100.0, secondaryWeight));
        }
        // Only a fallback whose category value is 1 receives the unused weight; in the example
        // above it gets 40 × 50 / 100 = 20 before the gate.
        if (fallback != null && SeasonalPolicy.Categories.TryGetValue(fallback, out int c) && c == 1)
            result[fallback] += gate * (100.0 - primarySum) * Math.Max(0.0, 100.0 - secondaryWeight) / 100.0;
        return result;
    }

    internal static string Describe(string season, string biome, string prefab, CreatureAffinity affinity, IDictionary<string, float> chances, float global, string fallback = null)
    {
        // "none" is whatever these probabilities leave of 100, which includes the share removed by
        // the gate.
        var probabilities = SelectionProbabilities(season, chances, global, fallback);
        return "season=" + season + "; biome=" + biome + "; prefab=" + prefab + "; affinity=" + affinity + "; selection % (before SLS acceptance): " +
            string.Join(", ", probabilities.Where(p => p.Value > 0d).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value.ToString("0.###", CultureInfo.InvariantCulture))) +
            "; none=" + (100.0 - probabilities.Values.Sum()).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
