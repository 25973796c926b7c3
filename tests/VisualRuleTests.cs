/*
 * Tests the visual rules in isolation. These cover catalog parsing and the rows it refuses, lookup
 * of variant prefabs, validation of edited PNG and colour files, and the order of modifier
 * candidates and season scopes. Each test writes its files into a private temporary folder, which
 * Dispose deletes.
 */
using Xunit;

namespace SeasonalSLSBridge.Tests;

public class VisualRuleTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// These are 64 hex characters, the length of a SHA-256 digest in hex, and they do not match
    /// any file written here.
    /// </summary>
    static readonly string A = new('a', 64), B = new('b', 64);
    public void Dispose() => Directory.Delete(_folder, true);

    VisualCatalog Catalog(params string[] rows) { var path = Path.Combine(_folder, "catalog.tsv"); File.WriteAllLines(path, rows); return VisualCatalog.Read(path); }
    string Write(string name, string text) { var path = Path.Combine(_folder, name); File.WriteAllText(path, text); return path; }

    [Fact]
    public void CatalogRefusesMalformedDuplicateAndConflictingRows()
    {
        // The refused cases, in order, are: a row missing its last column, a path containing "..",
        // two files for the same slot, one file listed under two hashes, and two prefabs sharing
        // the trailing Undead entry with different hashes.
        Assert.Throws<InvalidDataException>(() => Catalog($"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{A}"));
        Assert.Throws<InvalidDataException>(() => Catalog($"Skeleton\t../Visual\t0\tSkeleton\tbody.png\t{A}\t_MainTex"));
        Assert.Throws<InvalidDataException>(() => Catalog($"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{A}\t_MainTex", $"Skeleton\tVisual\t0\tSkeleton\tother.png\t{B}\t_MainTex"));
        Assert.Throws<InvalidDataException>(() => Catalog($"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{A}\t_MainTex", $"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{B}\t_BumpMap"));
        Assert.Throws<InvalidDataException>(() => Catalog($"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{A}\t_MainTex\t0\tUndead", $"Draugr\tVisual\t0\tDraugr\tbody.png\t{B}\t_MainTex\t0\tUndead"));
    }

    [Fact]
    public void VariantPrefabsShareTheirBaseSlotsOnlyWhenAsked()
    {
        // The "# header" line is skipped as a comment.
        var catalog = Catalog("# header", $"Skeleton\tVisual\t0\tSkeleton\tbody.png\t{A}\t_MainTex", $"Troll\tVisual\t0\tTroll\tbody.png\t{A}\t_MainTex");
        Assert.Empty(catalog.Find("Skeleton_Variant_2"));
        Assert.Same(catalog.Find("Skeleton"), catalog.Find("Skeleton_Variant_2", true));
        // Variant lookup is only by request and does not hold for every base: Troll_Variant_2
        // finds nothing even though Troll has rows, and the bare suffix finds nothing either.
        Assert.Empty(catalog.Find("Troll_Variant_2", true));
        Assert.Empty(catalog.Find("Skeleton_Variant_", true));
    }

    [Fact]
    public void EditedFilesAreRefusedWhenInvalidOrTooLarge()
    {
        // Four cases are refused: content that is not a PNG, a width of 4097 over the 4096 limit,
        // a colour with only three numbers, and an alpha of 2, which lies outside 0 to 1.
        Assert.Throws<InvalidDataException>(() => VisualFiles.ReadEditedPng(Write("bad.png", "not a png, but long enough"), A, 4096));
        var large = Path.Combine(_folder, "large.png");
        File.WriteAllBytes(large, Game.Png(4097, 16));
        Assert.Throws<InvalidDataException>(() => VisualFiles.ReadEditedPng(large, A, 4096));
        Assert.Throws<InvalidDataException>(() => VisualFiles.ReadEditedColor(Write("three.color", "1 1 1"), A));
        Assert.Throws<InvalidDataException>(() => VisualFiles.ReadEditedColor(Write("alpha.color", "1 1 1 2"), A));
    }

    [Fact]
    public void CandidatesPutElementsFirstThenSoulEaterBrutalBigAndTheRest()
    {
        var modifiers = new Dictionary<string, int> { ["Fast"] = 1, ["Big"] = 1, ["Brutal"] = 0, ["Frost"] = 0, ["SoulEater"] = 0, ["Poison"] = 0, ["Alert"] = 1, ["Fire"] = 1 };
        // The expected order is the elements Poison and Frost first, then SoulEater, Brutal and
        // Big, then the rest (Alert, Fast); Fire is left out.
        Assert.Equal(new[] { "Poison", "Frost", "SoulEater", "Brutal", "Big", "Alert", "Fast" }, VisualCatalog.Candidates("autumn", modifiers));
        Assert.Equal(new[] { "winter", "spring", "autumn" }, VisualCatalog.VariantScopes("winter", "Poison"));
    }
}
