using System.Text.Json;

namespace KitFonts;

// A sheet's settings JSON (every key optional, comments and trailing commas allowed): the keys
// it has replace the defaults, unknown keys are skipped, and a known key with a value of the
// wrong type fails the whole file. The 'characters' value is rows, given as a list of texts or
// as one text with a row per line.
/// <summary>The part of a sheet's settings JSON that KitFonts uses.</summary>
internal sealed class SheetSettings
{
    public string[] Characters;
    public int Optional;
    public float Spacing;
    public float OffsetX;
    public float OffsetY;
    public float Size = 1;
    public float Space = 0.35f;

    /// <summary>
    /// Used for each key the JSON lacks. Numbers get one row of ten digits; letters get two rows.
    /// </summary>
    public static SheetSettings Default(bool numbers) => new()
    {
        Characters = numbers ? ["0123456789"] : ["ABCDEFGHIJKLMN", "OPQRSTUVWXYZ.'-"],
        Optional = numbers ? 0 : 2,
        Spacing = numbers ? 0.08f : 0.15f,
    };

    public static SheetSettings Read(string json, bool numbers)
    {
        SheetSettings settings = Default(numbers);
        JsonDocumentOptions options = new()
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        using JsonDocument document = JsonDocument.Parse(json, options);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("the settings have to be a JSON object");
        }
        int? optional = null;
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            JsonElement value = property.Value;
            // Keys match ignoring case ("OffsetX", "offsetx"). A key given twice takes its last
            // value, since each assignment overwrites the one before.
            switch (property.Name.ToLowerInvariant())
            {
                case "characters":
                    settings.Characters = Rows(value);
                    // Custom rows drop the default Optional of 2, so it never applies to rows the
                    // file names; an "optional" key still sets it, before or after this one.
                    settings.Optional = 0;
                    break;
                case "optional":
                    optional = (int)Number(property);
                    break;
                // Values outside their ranges are clamped to them.
                case "size":
                    // Example: a size of 10 reads as 4, and a size of 0 as 0.1.
                    settings.Size = Math.Clamp(Number(property), 0.1f, 4);
                    break;
                case "spacing":
                    settings.Spacing = Math.Clamp(Number(property), -1, 4);
                    break;
                case "space":
                    settings.Space = Math.Clamp(Number(property), 0, 4);
                    break;
                case "offsetx":
                    settings.OffsetX = Math.Clamp(Number(property), -512, 512);
                    break;
                case "offsety":
                    settings.OffsetY = Math.Clamp(Number(property), -512, 512);
                    break;
            }
        }
        settings.Optional = optional ?? settings.Optional;
        return settings;
    }

    // A finite number that fits a float.
    private static float Number(JsonProperty property)
    {
        // A number past the float range, such as 1e40, fails the file instead of being clamped,
        // whether TryGetSingle rejects it or yields infinity.
        if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetSingle(out float value) ||
            !float.IsFinite(value))
        {
            throw new InvalidDataException($"\"{property.Name}\" has to be a number");
        }
        return value;
    }

    // The rows of a list of texts (other values count as empty) or of one text split at its
    // newlines; empty rows are dropped.
    private static string[] Rows(JsonElement value)
    {
        // Array items that aren't strings become "" and are then dropped with the other empty
        // rows.
        string[] lines = value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray()
                .Select(row => row.ValueKind == JsonValueKind.String ? row.GetString() : "").ToArray(),
            JsonValueKind.String => value.GetString().Split('\n'),
            _ => throw new InvalidDataException("\"characters\" has to be text or a list of texts"),
        };
        // Trimming '\r' lets CRLF text split cleanly, and spaces inside a row are kept. Example:
        // "ABC\r\n\r\nDEF" gives the rows ABC and DEF.
        string[] rows = lines.Select(row => row.Trim('\r')).Where(row => row.Length > 0).ToArray();
        return rows.Length > 0 ? rows : throw new InvalidDataException("\"characters\" is empty");
    }
}
