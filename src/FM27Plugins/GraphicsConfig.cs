using System.IO;
using System.Text.RegularExpressions;

namespace FM27Plugins;

/// <summary>Reading the game's config.xml files: where the graphics live, and what a &lt;record&gt; says.</summary>
internal static class GraphicsConfig
{
    /// <summary>Every record is &lt;record .../&gt; with attributes in any order — by content rather than position.</summary>
    internal static readonly Regex Record = new(@"<record\b[^<>]*?/>", RegexOptions.IgnoreCase);
    /// <summary>
    /// The backreference makes the value end at the same kind of quote it opened with, so
    /// from='a"b' keeps the double quote inside the value. The \b keeps an attribute such as xfrom=
    /// from matching.
    /// </summary>
    private static readonly Regex From = new("\\bfrom\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.IgnoreCase);
    private static readonly Regex To = new("\\bto\\s*=\\s*([\"'])(.*?)\\1", RegexOptions.IgnoreCase);

    /// <summary>The backup folder inside the graphics folder; its configs are left out.</summary>
    public static string BackupFolder(string graphicsFolder) => Path.Combine(graphicsFolder, "backup");

    /// <summary>Every graphics/config.xml, recursively and case-insensitively (the folder casing on disk varies).</summary>
    public static IEnumerable<string> Configs(string graphicsFolder)
    {
        // A missing graphics folder yields no configs rather than throwing.
        if (!Directory.Exists(graphicsFolder)) yield break;

        var backup = BackupFolder(graphicsFolder);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var config in Directory.EnumerateFiles(graphicsFolder, "config.xml", options))
        {
            if (IsInside(config, backup)) continue;
            yield return config;
        }
    }

    /// <summary>Where the record sends the asset, if it says so with from="…".</summary>
    public static string? SourceOf(Match record)
    {
        var from = From.Match(record.Value);
        return from.Success ? from.Groups[2].Value.Trim() : null;
    }

    /// <summary>The asset's slot: to="…" with forward slashes, no outer slashes, under graphics/.</summary>
    public static string? SlotOf(Match record)
    {
        var to = To.Match(record.Value);
        return to.Success ? Normalize(to.Groups[2].Value) : null;
    }

    /// <summary>
    /// Example: " \kits\home\ " becomes "graphics/kits/home". "Graphics/kits" is kept as it is,
    /// because the prefix check ignores case and the casing is never changed.
    /// </summary>
    public static string Normalize(string to)
    {
        var slot = to.Trim().Replace('\\', '/').Trim('/');
        return slot.StartsWith("graphics/", StringComparison.OrdinalIgnoreCase) ? slot : "graphics/" + slot;
    }

    /// <summary>Path-contains, case-insensitively; `z:\mods` deliberately doesn't match inside `z:\mods-backup`.</summary>
    public static bool IsInside(string path, string folder)
    {
        var file = Path.GetFullPath(path);
        // The trailing separator is what stops "z:\mods" from matching "z:\mods-backup\…". The
        // second test catches the folder itself, given with or without its separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return file.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.TrimEndingDirectorySeparator(file), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}
