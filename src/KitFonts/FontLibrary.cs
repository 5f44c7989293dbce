using System.Diagnostics;
using FM27Plugins;

namespace KitFonts;

// The sheets the index points at, read once and cached until their files change.
/// <summary>
/// The parsed sheet for each mapped PNG, cached and rebuilt when the file or its settings text
/// change; the read runs off the main thread.
/// </summary>
internal static class FontLibrary
{
    // What was read and its files' stamps, keyed by the picture and its kind (numbers and letters
    // default to other settings); the sheet is null when a file wouldn't read, which is
    // cached too, so a broken file isn't decoded again until it changes.
    private sealed record Read(
        (DateTime Written, long Length) Picture,
        (DateTime Written, long Length) Settings,
        Task<FontSheet> Sheet);

    private static readonly Dictionary<string, Read> Sheets = new(StringComparer.OrdinalIgnoreCase);

    public static Task<FontSheet> Get(string picture, bool numbers)
    {
        (DateTime Written, long Length) stampPicture = Stamp(picture);
        (DateTime Written, long Length) stampSettings = Stamp(FontSheet.SettingsFile(picture));
        string key = (numbers ? "numbers|" : "letters|") + picture;
        // A missing picture (length -1) is never served from cache, so each call tries it again. A
        // missing settings file stamps the same every time and counts as unchanged until it
        // appears.
        if (Sheets.TryGetValue(key, out Read read) && stampPicture.Length >= 0
            && read.Picture == stampPicture && read.Settings == stampSettings)
        {
            return read.Sheet;
        }
        // The task is cached rather than the sheet, so callers asking while it loads share one
        // read.
        Task<FontSheet> sheet = Task.Run(() => Load(picture, numbers));
        // Replaces any stale entry for this path and kind; the old task is dropped.
        Sheets[key] = new Read(stampPicture, stampSettings, sheet);
        return sheet;
    }

    // A missing file stamps with a length of -1.
    private static (DateTime Written, long Length) Stamp(string path)
    {
        FileInfo info = new(path);
        // (default, -1) marks a missing file, which no existing file's stamp can equal.
        return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (default, -1);
    }

    private static FontSheet Load(string picture, bool numbers)
    {
        // Every exception is caught and null returned, so the task ends with null rather than
        // faulting, and that null is cached with the stamps.
        try
        {
            Stopwatch timer = Stopwatch.StartNew();
            FontSheet sheet = FontSheet.Load(picture, numbers);
            PluginLog.Info($"read {picture}: {sheet.Count} character(s), {sheet.BodyHeight:0} px high, {(sheet.HasOutline ? "with" : "no")} outline ({timer.ElapsedMilliseconds} ms)");
            if (sheet.Empty.Count > 0)
            {
                PluginLog.Warn(picture + ": fewer characters in a row than its settings name, so the row's last ones are taken as missing: " + string.Join(" ", sheet.Empty) + " (characters that touch count as one: do the rows match the settings?)");
            }
            return sheet;
        }
        catch (Exception e)
        {
            PluginLog.Warn("can't use " + picture + ": " + e.Message);
            return null;
        }
    }
}
