using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace FM27Plugins;

/// <summary>Shared skeleton for the FM27 BepInEx plugins: refuses other game versions, applies its Harmony
/// patches and shares one log.</summary>
public abstract class FM27Plugin : BasePlugin
{
    /// <summary>The game major this plugin is built for.</summary>
    public const string Game = "27";
    /// <summary>
    /// This stays null when Load refuses the game version.
    /// </summary>
    protected Harmony? Harmony { get; private set; }

    public sealed override void Load()
    {
        // This is set before the version check, so the shared helpers log to this plugin even when
        // it refuses to start. It is one static sink, so the last plugin to load takes it over.
        PluginLog.Use(Log);
        var meta = MetadataHelper.GetMetadata(GetType())!;
        var version = GameVersion();
        if (version != Game)
        {
            // Built for one game version only, so refuse to start in any other.
            Log.LogError($"{meta.Name} is for Football Manager {Game} only (running in {version ?? "an unknown version"}); not starting");
            return;
        }

        Harmony = new Harmony(meta.GUID);
        // Start runs before PatchAll, so a patch can rely on whatever Start has set up.
        Start();
        Harmony.PatchAll(GetType().Assembly);
        Log.LogInfo($"{meta.Name} loaded");
    }

    /// <summary>Setup that should run before the Harmony patches apply (e.g. wrapping a game delegate for a replacement).</summary>
    protected virtual void Start()
    {
    }

    /// <summary>The game version through its install folder name ("Football Manager 27"), falling back to Application.version (e.g. "27.5.3.1").</summary>
    private static string? GameVersion()
    {
        var folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(Paths.GameRootPath)) ?? "";
        // "Football Manager 27" gives "27". The \b rejects "Football Manager 270".
        var byFolder = Regex.Match(folder, @"Football Manager (\d\d)\b");
        if (byFolder.Success) return byFolder.Groups[1].Value;

        var byGame = Regex.Match(Application.version ?? "", @"^(\d\d)\.");
        return byGame.Success ? byGame.Groups[1].Value : null;
    }
}

/// <summary>One place for the plugins' log lines, written to the loading plugin's log.</summary>
public static class PluginLog
{
    private static ManualLogSource? _log;

    internal static void Use(ManualLogSource log) => _log = log;

    public static void Info(string message) => _log?.LogInfo(message);
    public static void Warn(string message) => _log?.LogWarning(message);
    public static void Error(string message) => _log?.LogError(message);
}
