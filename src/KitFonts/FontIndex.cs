using System.Diagnostics;
using System.Text.RegularExpressions;
using FM27Plugins;

namespace KitFonts;

// Where the kit editor put its custom letters and numbers. It writes them into the mod's own
// graphics config, so they live with the mod's other graphics, and it names the folder they live in.
// KitFonts only reads there; nothing here writes a file.
/// <summary>
/// Maps a slot (team, kit, numbers or letters sheet) to the PNG the kit editor mapped it to, found
/// by reading the graphics folder at startup and again whenever the mod's graphics config changes.
/// </summary>
internal static class FontIndex
{
    public const string Numbers = "numbers";
    public const string Letters = "letters";

    // A slot is graphics/pictures/[team|comp/<id>/]kit_fonts/[home|away|third/](numbers|letters):
    // a team's sheet, a competition's or any team's, optionally for one kit, and always of one kind.
    // Commented-out records in a config are stripped before the records are searched.
    private static readonly Regex Slot = new(
        @"^graphics/pictures/(?:(team|comp)/(\d{1,12})/)?kit_fonts/(?:(home|away|third)/)?(numbers|letters)$",
        RegexOptions.IgnoreCase);
    private static readonly Regex Comment = new("<!--.*?-->", RegexOptions.Singleline);
    /// <summary>
    /// Replaced whole and never changed after it is published; readers take the reference once and
    /// search that.
    /// </summary>
    private static volatile Dictionary<string, string> _sheets = [];
    /// <summary>
    /// Configs and Warned are touched only inside Index, and only one IndexLoop runs at a time, so
    /// neither needs a lock.
    /// </summary>
    private static readonly Dictionary<string, ConfigSheets> Configs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "earlier|picture" pairs and is never cleared, so a clash is warned about once per
    /// session even though every re-index meets it again.
    /// </summary>
    private static readonly HashSet<string> Warned = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();
    private static string _graphicsFolder;
    private static bool _indexed, _running, _again;
    private static Task _indexing = Task.CompletedTask;

    public static int Count => _sheets.Count;

    // Not on the main thread: a folder crowded with other mods' configs can take time to read.
    public static void Start(string graphicsFolder)
    {
        // Set before Changed, which does nothing while the folder is null.
        _graphicsFolder = graphicsFolder;
        Changed();
    }

    // The mod's config changed on disk (the kit editor added or removed sheets): index it again,
    // one read at a time so a quick run of edits costs one read.
    public static void Changed()
    {
        if (_graphicsFolder is null)
        {
            return;
        }
        lock (Sync)
        {
            // Set even while a read runs. The running loop then reads once more, however many
            // edits came in meanwhile.
            _again = true;
            if (_running)
            {
                return;
            }
            _running = true;
            // Kept so that Wait sees the loop that is running now.
            _indexing = Task.Run(IndexLoop);
        }
    }

    // Waits for the running index at most the given time; false if it hasn't finished by then.
    public static bool Wait(TimeSpan patience)
    {
        Task indexing;
        lock (Sync)
        {
            indexing = _indexing;
        }
        return indexing.IsCompleted || indexing.Wait(patience);
    }

    // The sheet a slot maps to: the team's kit slot before the team's general one, the match's
    // competition either after or before those two depending on teamFirst, else any team's.
    public static string Find(long teamId, string kit, int competitionId, string kind, bool teamFirst)
    {
        // One snapshot serves the whole search, so the indexer swapping maps midway can't mix two
        // maps.
        Dictionary<string, string> sheets = _sheets;
        if (sheets.Count == 0)
        {
            return null;
        }
        // A competitionId of zero or less adds no competition slot; the null it leaves is skipped
        // below.
        string competition = competitionId > 0 ? "comp/" + competitionId + "/" + kind : null;
        string[] team = [ "team/" + teamId + "/" + kit + "/" + kind, "team/" + teamId + "/" + kind ];
        // Example: team 42, kit "home", competition 7, numbers, teamFirst gives
        // team/42/home/numbers, team/42/numbers, comp/7/numbers, all/numbers. Without teamFirst,
        // comp/7/numbers comes first. Keys compare ignoring case, so the case of kit doesn't
        // matter.
        IEnumerable<string> first = teamFirst ? team.Append(competition) : team.Prepend(competition);
        foreach (string slot in first.Append("all/" + kind))
        {
            if (slot is not null && sheets.TryGetValue(slot, out string path))
            {
                return path;
            }
        }
        return null;
    }

    // Reads the folder until no change came in meanwhile: only the configs that changed since cost
    // a parse, every file's map goes into a fresh dictionary that replaces _sheets at the end, and a
    // removed file's entry goes with it.
    private static void IndexLoop()
    {
        while (true)
        {
            lock (Sync)
            {
                // _again is checked and _running cleared under one lock. A Changed either lands
                // before this and keeps the loop going, or lands after and starts a new loop, so
                // no change is lost.
                if (!_again)
                {
                    _running = false;
                    break;
                }
                // Cleared before the read, so an edit made during it brings one more pass.
                _again = false;
            }
            try
            {
                Index();
            }
            catch (Exception e)
            {
                // A failed pass leaves the previous map in place.
                PluginLog.Warn("reading the graphics folder failed: " + e.Message);
            }
        }
    }

    private static void Index()
    {
        Stopwatch timer = Stopwatch.StartNew();
        Dictionary<string, string> found = new(StringComparer.OrdinalIgnoreCase);
        // When two configs map the same slot, the later one wins.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        int reads = 0;
        // The order of the configs decides which mapping wins.
        foreach (string config in GraphicsConfig.Configs(_graphicsFolder))
        {
            seen.Add(config);
            FileInfo file = new(config);
            // A config is parsed again only when its write time or length differs. A failed read
            // was cached as "no sheets" under the same rule.
            if (!Configs.TryGetValue(config, out ConfigSheets cached)
                || cached.Written != file.LastWriteTimeUtc || cached.Length != file.Length)
            {
                List<(string, string)> sheets = Read(config);
                cached = new ConfigSheets(file.LastWriteTimeUtc, file.Length, sheets);
                Configs[config] = cached;
                reads++;
            }
            foreach ((string slot, string picture) in cached.Sheets)
            {
                if (found.TryGetValue(slot, out string earlier)
                    && !earlier.Equals(picture, StringComparison.OrdinalIgnoreCase)
                    && Warned.Add(earlier + "|" + picture))
                {
                    PluginLog.Warn($"two font sheets for {slot}: {earlier} and {picture} (using the second)");
                }
                found[slot] = picture;
            }
        }
        // Copied to a list first, because Configs can't be changed while its keys are enumerated.
        foreach (string config in Configs.Keys.Where(c => !seen.Contains(c)).ToList())
        {
            Configs.Remove(config);
        }
        // Logs on the first pass and whenever something changed, not on every quiet re-index.
        if (reads > 0 || found.Count != _sheets.Count || !_indexed)
        {
            PluginLog.Info($"{found.Count} font sheet(s) mapped in {_graphicsFolder} ({reads} of {seen.Count} config(s) read, {timer.ElapsedMilliseconds} ms)");
        }
        _indexed = true;
        // Published last and whole, so Find never sees a half-built map.
        _sheets = found;
    }

    // Every font sheet one config maps, keyed by its slot, with its picture resolved to an
    // existing PNG next to the config.
    private static List<(string slot, string picture)> Read(string config)
    {
        List<(string, string)> sheets = [];
        string text;
        try
        {
            text = File.ReadAllText(config);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The mod's config can be rewritten mid-read; the next edit's change event indexes again.
            PluginLog.Warn("couldn't read " + config + ": " + e.Message);
            return sheets;
        }
        // A config that never mentions kit_fonts has no sheet to find.
        if (!text.Contains("kit_fonts", StringComparison.OrdinalIgnoreCase))
        {
            return sheets;
        }
        string folder = Path.GetDirectoryName(config);
        // Comments are stripped first, so a commented-out record maps nothing.
        foreach (Match record in GraphicsConfig.Record.Matches(Comment.Replace(text, "")))
        {
            string raw = GraphicsConfig.SlotOf(record);
            string from = GraphicsConfig.SourceOf(record);
            // Records for other graphics are skipped without a warning.
            if (raw is null || from is null || !raw.Contains("kit_fonts", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Match slot = Slot.Match(raw);
            // A failed match's groups read as empty, so reading them before Success is checked is
            // harmless.
            string scope = slot.Groups[1].Value.ToLowerInvariant();
            string id = slot.Groups[2].Value;
            string area = slot.Groups[3].Value.ToLowerInvariant();
            // A kit (home, away or third) is allowed only under a team. Both
            // comp/7/kit_fonts/home/numbers and kit_fonts/away/letters fail here.
            if (!slot.Success || area != "" && scope != "team")
            {
                PluginLog.Warn($"{config} maps \"{from}\" to {raw}, which isn't a place for a font sheet");
                continue;
            }
            string picture = Picture(folder, from);
            if (picture is null)
            {
                PluginLog.Warn($"{config} maps \"{from}\" to {raw}, but there's no such PNG next to it");
                continue;
            }
            // The key is the scope (all, team/<id> or comp/<id>), the kit if any, and the kind.
            string kind = slot.Groups[4].Value.ToLowerInvariant();
            // Example: graphics/pictures/team/42/kit_fonts/home/numbers gives
            // team/42/home/numbers, and graphics/pictures/kit_fonts/letters gives all/letters.
            string prefix = scope == "" ? "all" : scope + "/" + id;
            sheets.Add(((area == "" ? prefix + "/" + kind : $"{prefix}/{area}/{kind}"), picture));
        }
        return sheets;
    }

    // The PNG a record names, relative to its config's folder, or null where there is none.
    private static string Picture(string folder, string from)
    {
        // Records use forward slashes; this turns them into the platform's separator.
        string file = Path.Combine(folder, from.Replace('/', Path.DirectorySeparatorChar));
        if (Path.GetExtension(file).Equals(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(file))
        {
            return file;
        }
        // Otherwise the name with ".png" appended.
        return File.Exists(file + ".png") ? file + ".png" : null;
    }

    private sealed record ConfigSheets(DateTime Written, long Length, List<(string, string)> Sheets);
}
