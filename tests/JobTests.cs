/*
 * Runs the plug-in end to end inside a Game. The tests cover the fresh-spawn roll and the keys it
 * writes to the ZDO, a reloaded creature that keeps its stored season, and the season title in the
 * hover name. They also cover the HUD season icon in its shown, headless, switched-off and
 * missing-file cases, and edited visual files changing a creature's materials. Each test disposes
 * its Game, so the console and config folder are restored between tests.
 */
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SeasonalSLSBridge.Tests;

public class JobTests
{
    /// <summary>
    /// These are the two ZDO keys the plug-in writes, both prefixed with its Guid.
    /// </summary>
    const string Season = Plugin.Guid + ".season", Processed = Plugin.Guid + ".processed";

    [Fact]
    public void FreshSpawnGetsItsBirthSeasonAndOneSeasonalModifier()
    {
        using var game = new Game();
        // The spawn has no stored ZDO, so ZNetView creates a new one owned by the local uid. The
        // season therefore comes from the world's Season_Winter key.
        var creature = game.SpawnAndRoll("Skeleton");
        var zdo = creature.GetComponent<ZNetView>().GetZDO()!;
        Assert.Equal("winter", zdo.GetString(Season, ""));
        Assert.True(zdo.GetBool(Processed, false));
        var modifier = Assert.Single(StarLevelSystem.API.GetCreaturesModifiers(creature));
        // The modifier's type must match the type SeasonalPolicy.Categories lists for its name.
        Assert.Equal(SeasonalPolicy.Categories[modifier.Key], modifier.Value);
    }

    [Fact]
    public void ReloadedCreatureKeepsItsStoredSeasonAndIsNotRolled()
    {
        using var game = new Game();
        // The stored ZDO is owned by the local uid and carries a season but no processed flag. The
        // plug-in must keep "summer", leave the flag unset and add no modifier, and the hover name
        // still shows the summer title.
        var stored = new ZDO { m_owner = ZNet.instance!.m_uid };
        stored.Set(Season, "summer");
        var creature = game.SpawnAndRoll("Skeleton", stored);
        Assert.Equal("summer", stored.GetString(Season, ""));
        Assert.False(stored.GetBool(Processed, false));
        Assert.Empty(StarLevelSystem.API.GetCreaturesModifiers(creature));
        Assert.Equal("Skeleton Sumarbarn", creature.GetHoverName());
    }

    [Fact]
    public void HoverNameShowsTheSeasonTitleUnlessSwitchedOff()
    {
        using var game = new Game();
        // No roll is awaited here; the title follows from the birth season alone.
        var creature = Engine.Spawn("Draugr", Vector3.zero);
        Assert.Equal("Draugr Vetrbarn", creature.GetHoverName());
        // The setting is read on each GetHoverName call, so changing it at runtime takes effect at
        // once.
        game.Plugin.ShowSeasonTitle.Value = false;
        Assert.Equal("Draugr", creature.GetHoverName());
    }

    [Fact]
    public void HudNameGetsTheBirthSeasonIconAfterItsLastGlyph()
    {
        using var game = new Game();
        // The size is set to 100, yet the expected width is 64, so the test expects the icon size
        // to be capped at 64.
        game.Plugin.SeasonIconSize.Value = 100;
        var label = Game.ShowHud(Engine.Spawn("Skeleton", Vector3.zero));
        var icon = Game.Icon(label)!;
        var rect = (RectTransform)icon.transform;
        Assert.True(icon.enabled);
        Assert.Equal("SSB_SeasonIcon_winter", icon.sprite!.name);
        Assert.Equal(64, rect.sizeDelta.x);
        // The expected x position is the last glyph's advance, plus a 4-unit gap, plus half the
        // 64-unit width. For example, an advance of 120 gives 156.
        Assert.Equal(label.textInfo.characterInfo[^1].xAdvance + 4 + 32, rect.anchoredPosition.x);
    }

    [Fact]
    public void IconIsNotShownHeadlessWithoutItsFileOrWhenSwitchedOff()
    {
        // With a Null graphics device, no icon object is created at all. The finally block
        // restores Vulkan so that later games have graphics again.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        try { using var headless = new Game(); Assert.Null(Game.Icon(Game.ShowHud(Engine.Spawn("Skeleton", Vector3.zero)))); }
        finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }

        using (var game = new Game())
        {
            var label = Game.ShowHud(Engine.Spawn("Skeleton", Vector3.zero));
            // Switching the icon off only disables the existing Image on the next frame; the
            // object itself stays.
            game.Plugin.ShowSeasonIcon.Value = false;
            Engine.Frame();
            Assert.False(Game.Icon(label)!.enabled);
        }

        var file = Path.Combine(AppContext.BaseDirectory, "SeasonalIcons", "winter.png");
        // The icon file is moved aside and moved back in the finally block, because the folder is
        // shared by every test run.
        File.Move(file, file + ".off");
        try
        {
            using var game = new Game();
            var label = Game.ShowHud(Engine.Spawn("Skeleton", Vector3.zero));
            Engine.Advance(1);
            Assert.Null(Game.Icon(label));
            // Exactly one "Missing icon" line must appear in the log, not one per frame or per
            // attempt.
            Assert.Single(game.Log.ToString().Split('\n'), line => line.Contains("Missing icon"));
        }
        finally { File.Move(file + ".off", file); }
    }

    [Fact]
    public void EditedCatalogFilesChangeTheMaterialsOfACreatureWithThatModifier()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "SeasonalVisuals");
        var catalog = Path.Combine(root, "catalog.tsv");
        var shipped = File.ReadAllText(catalog);
        // The visual files for winter, Frost and Skeleton are added under the shared
        // SeasonalVisuals folder. The shipped catalog text is kept in a variable so it can be
        // restored afterwards.
        var folder = Directory.CreateDirectory(Path.Combine(root, "winter", "Frost", "Skeleton")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "body.png"), Game.Png(8, 8));
        File.WriteAllText(Path.Combine(folder, "tint.color"), "1 0.5 0.25 1");
        File.WriteAllText(Path.Combine(folder, "glow.color"), "0 0 0 1");
        string Row(string file, string hash, string property) => $"Skeleton\tVisual\t0\tSkeleton\t{file}\t{hash}\t{property}";
        // The rows for body.png and tint.color carry hashes that do not match their files, while
        // glow.color carries its real SHA-256. The asserts expect the first two to be applied and
        // glow to be skipped, so a file whose hash matches its row counts as unedited.
        File.AppendAllLines(catalog, new[] { Row("body.png", new string('a', 64), "_MainTex"), Row("tint.color", new string('b', 64), "_Color"),
            Row("glow.color", Game.Sha(File.ReadAllBytes(Path.Combine(folder, "glow.color"))), "_EmissionColor") });
        try
        {
            // Ecology is off and the winter baseline gives Frost a chance of 100, so Frost is the
            // modifier that gets rolled, as the type-0 assert checks.
            using var game = new Game("[Ecology]\nEnabled = false\n[Baseline.winter]\nFrost = 100\n");
            var creature = game.SpawnAndRoll("Skeleton");
            Assert.Equal(0, StarLevelSystem.API.GetCreaturesModifiers(creature)["Frost"]);
            var material = creature.transform.Find("Visual")!.GetComponent<Renderer>().materials[0];
            Assert.Equal("winter/Frost/Skeleton/body.png", material.GetTexture("_MainTex")!.name);
            // The green channel comes from the second number in "1 0.5 0.25 1".
            Assert.Equal(0.5f, material.GetColor("_Color").g);
            Assert.False(material.colors.ContainsKey("_EmissionColor"));
        }
        finally { File.WriteAllText(catalog, shipped); Directory.Delete(Path.Combine(root, "winter"), true); }
    }
}
