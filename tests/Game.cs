/*
 * Sets up a test game and later takes it down again. The constructor points the config path at a
 * fresh temporary folder and writes the settings file there, then redirects console output into
 * Log. It then builds a Mountain world that carries the winter global key, loads the
 * StarLevelSystem assembly and adds the Plugin to a manager object. Dispose undoes these steps: it
 * destroys the manager, restores the console and deletes the folder. Parallel test runs are
 * switched off because this setup changes static state that every test shares.
 */
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using Host;
using SeasonalSLSBridge;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SeasonalSLSBridge.Tests;

/// <summary>
/// A winter server world with the SLS stand-in and the plug-in loaded as BepInEx does, from a
/// fresh settings file; the log is captured.
/// </summary>
internal sealed class Game : IDisposable
{
    internal readonly Plugin Plugin;
    internal readonly StringWriter Log = new();
    readonly GameObject _manager;
    readonly TextWriter _console = Console.Out;
    internal Game(string settings = "")
    {
        // The path is set and the file written before the Plugin component is added, so the
        // plug-in reads these settings when it starts.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), settings);
        Console.SetOut(Log);
        Engine.World(Heightmap.Biome.Mountain, "Season_Winter");
        Assembly.Load("StarLevelSystem");
        _manager = new GameObject("BepInEx_Manager");
        Plugin = _manager.AddComponent<Plugin>();
    }
    internal Character SpawnAndRoll(string prefab, ZDO? stored = null)
    {
        var creature = Engine.Spawn(prefab, Vector3.zero, stored);
        // Advances the engine one step past the configured delay, so the delayed roll has already
        // run when the creature is returned.
        Engine.Advance(Plugin.RollDelay.Value + 1);
        return creature;
    }
    internal static TMP_Text ShowHud(Character creature) { Engine.Hud.ShowHud(creature, false); Engine.Frame(); return Engine.Hud.m_huds[creature].m_name; }
    internal static Image? Icon(TMP_Text label) => label.transform.Find("SSB_SeasonIcon")?.GetComponent<Image>();
    /// <summary>
    /// Builds only a PNG header. The width and height follow as 32-bit integers whose bytes are
    /// reversed, which gives big-endian order on a little-endian machine. For example, a width of 8
    /// becomes 00 00 00 08.
    /// </summary>
    internal static byte[] Png(int width, int height) => new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }
        .Concat(BitConverter.GetBytes(width).Reverse()).Concat(BitConverter.GetBytes(height).Reverse()).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray();
    internal static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    public void Dispose() { UnityEngine.Object.Destroy(_manager); Console.SetOut(_console); Directory.Delete(Paths.ConfigPath, true); }
}
