/*
 * Unit-tests the pure rules without a running game. These cover ecology layering and its limits,
 * the modifier roll, reading the season from the global key, prefab filters, the SLS API contract
 * and version check, and profile errors in the config. The Fixed helper supplies scripted random
 * numbers so that each branch of the roll can be reached exactly.
 */
using BepInEx.Configuration;
using Xunit;

namespace SeasonalSLSBridge.Tests;

public class RuleTests
{
    /// <summary>
    /// Returns the given values in order. One call more than the values supplied throws, so each
    /// case also bounds how many numbers Roll may draw.
    /// </summary>
    static Func<float> Fixed(params float[] values) { var i = 0; return () => values[i++]; }

    [Fact]
    public void EcologyLayersCapByHabitatExceptNaturalPoisonAndRejectBadPatches()
    {
        var spring = SeasonalDefaults.ForSeason("spring");
        Assert.True(EcologyPolicy.TryResolve("spring", "Mountain", CreatureAffinity.Arcane, spring, EcologyDefaults.BiomePatch("spring", "Mountain"),
            EcologyDefaults.AffinityPatch("spring", CreatureAffinity.Arcane), EcologyDefaults.HabitatLimits("Mountain"), "", out var arcane, out _));
        Assert.Equal(5f, arcane["ElementalChaos"]);
        // Three checks on Swamp with poison affinity. Poison stays at 60 despite a habitat limit
        // of 1, because natural poison is exempt. ElementalChaos is capped from 30 down to the
        // habitat's 10. PoisonNova comes through from the last layer at 50.
        Assert.True(EcologyPolicy.TryResolve("spring", "Swamp", CreatureAffinity.Poison, spring, "", "Poison=60; ElementalChaos=30", "Poison=1; ElementalChaos=10", "PoisonNova=50", out var poison, out _));
        Assert.Equal((60f, 10f, 50f), (poison["Poison"], poison["ElementalChaos"], poison["PoisonNova"]));
        // A value above 100 makes the whole resolution fail, with null chances and an error
        // prefixed by the layer that was at fault.
        Assert.False(EcologyPolicy.TryResolve("spring", "Swamp", CreatureAffinity.Neutral, spring, "Frost=101", "", "", "", out var rejected, out var error));
        Assert.Null(rejected);
        Assert.StartsWith("Biome:", error);
        Assert.False(EcologyPolicy.TryResolve("spring", "Swamp", CreatureAffinity.Neutral, spring, "", "", "Frost=1", "", out _, out _));
    }

    [Fact]
    public void RollGatesThenPicksPrimaryBandsThenWeightsThenFallback()
    {
        var autumn = new Dictionary<string, float> { ["Lightning"] = 20, ["Poison"] = 10, ["Brutal"] = 40, ["Big"] = 40 };
        // A single draw of 0.25 against a chance of 25 fails the gate, so only draws below 0.25
        // pass. A chance of 100 passes even on a draw of 1.
        Assert.Null(SeasonalPolicy.Roll("autumn", autumn, 25, Fixed(0.25f)));
        // Primary bands are laid out in order: Lightning covers 0 to 0.2 and Poison covers 0.2 to
        // 0.3. So a second draw of 0.19 gives Lightning and 0.2 gives Poison.
        Assert.Equal("Lightning", SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(1, 0.19f)));
        Assert.Equal("Poison", SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(0, 0.2f)));
        // A second draw of 0.5 lands beyond the bands, so a third draw picks by weight out of 100.
        // Big covers up to 0.4, Brutal from 0.4 to 0.8, and the remaining 0.2 goes to the
        // fallback. A fallback of Frost still gives null.
        Assert.Equal("Big", SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(0, 0.5f, 0.3f)));
        Assert.Equal("Brutal", SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(0, 0.5f, 0.5f)));
        Assert.Equal("Alert", SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(0, 0.5f, 0.9f), "Alert"));
        Assert.Null(SeasonalPolicy.Roll("autumn", autumn, 100, Fixed(0, 0.5f, 0.9f), "Frost"));
        // Primary chances that add up to 110 give null, even on draws of zero.
        Assert.Null(SeasonalPolicy.Roll("autumn", new Dictionary<string, float> { ["Lightning"] = 60, ["Poison"] = 50 }, 100, Fixed(0, 0)));
    }

    [Fact]
    public void SeasonComesFromTheSeasonsModGlobalKey()
    {
        // The "Season_Fall" key maps to "autumn", and a world with no season key has no season.
        Host.Engine.World(Heightmap.Biome.Meadows, "Season_Fall");
        Assert.Equal("autumn", Plugin.GetSeason());
        Host.Engine.World(Heightmap.Biome.Meadows);
        Assert.Null(Plugin.GetSeason());
    }

    [Fact]
    public void PrefabFiltersRefuseTradersExcludedAndUnlistedPrefabs()
    {
        // The exclusion list wins over the allow list and is matched without regard to case or
        // spaces. A non-empty allow list refuses unlisted prefabs, and a blank prefab name is
        // refused.
        Assert.False(SeasonalPolicy.PrefabAllowed("Haldor", "Haldor", ""));
        Assert.False(SeasonalPolicy.PrefabAllowed("Skeleton", "Skeleton", "draugr, skeleton "));
        Assert.False(SeasonalPolicy.PrefabAllowed("Troll", "Skeleton,Draugr", ""));
        Assert.False(SeasonalPolicy.PrefabAllowed(" ", "", ""));
        Assert.True(SeasonalPolicy.PrefabAllowed("Troll", "", "Skeleton"));
    }

    /// <summary>
    /// This class matches the API by name, but GetPossibleModifiers returns IList&lt;string&gt;
    /// instead of List&lt;string&gt;, so the exact-signature check refuses it.
    /// </summary>
    static class WrongApi
    {
        public static bool IsAvailable => true;
        public static IList<string> GetPossibleModifiers(int modifierType) => new List<string>();
        public static Dictionary<string, int> GetCreaturesModifiers(Character creature) => new();
        public static bool AddModifierToTargetCreature(Character creature, string name, int type, bool update = true) => false;
    }

    [Fact]
    public void SlsContractChecksMinimumVersionAndExactSignatures()
    {
        Assert.False(SlsContract.Validate(typeof(StarLevelSystem.API), typeof(Character), new Version(1, 13, 0, 0), out var reason));
        Assert.Contains("minimum", reason);
        Assert.False(SlsContract.Validate(typeof(WrongApi), typeof(Character), new Version(1, 18, 2, 0), out reason));
        Assert.Contains("GetPossibleModifiers", reason);
        // Version 1.19 still binds but raises VersionWarning. Reset clears the static binding so
        // that later tests start unbound.
        Assert.True(SlsApi.Bind(typeof(StarLevelSystem.API), new Version(1, 19, 0, 0), out reason));
        Assert.True(SlsApi.VersionWarning);
        SlsApi.Reset();
    }

    [Fact]
    public void BadPrefabProfilesEntryFailsEveryCreature()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // One invalid profile entry makes every lookup fail, even for Troll, which the list
            // does not name. The error quotes the bad entry.
            File.WriteAllText(Path.Combine(folder, "test.cfg"), "[Ecology]\nPrefabProfiles = Skeleton, Bad Name\n");
            var ecology = new EcologyConfig(new ConfigFile(Path.Combine(folder, "test.cfg")));
            Assert.False(ecology.TryResolve("winter", "Mountain", "Troll", SeasonalDefaults.ForSeason("winter"), out _, out var chances, out var error));
            Assert.Null(chances);
            Assert.Contains("Bad Name", error);
        }
        finally { Directory.Delete(folder, true); }
    }
}
