using System.Globalization;
using System.Text;
using System.Text.Json;

namespace KitFonts;

// A font read from a sheet picture: every character has a fill (red) and an outline (green), and characters the sheet
// lacks are drawn from substitutes or from the base letter of their decomposed form
internal sealed class FontSheet
{
    /// <summary>
    /// Ink is the least coverage (of 255) that counts a pixel as ink; Body is the least fill that
    /// counts as the solid part of a letter.
    /// </summary>
    private const int Ink = 8;
    private const int Body = 128;

    public SheetSettings Settings { get; private set; } = null!;
    // the top and bottom of the letters, as the median over the upper case letters (or the digits)
    public float Top { get; private set; }
    public float Bottom { get; private set; }

    public float BodyHeight => Bottom - Top;
    public int Count => _glyphs.Count;

    // whether any character has an outline worth drawing
    public bool HasOutline { get; private set; }

    // the characters the settings name but the sheet doesn't draw
    public List<string> Empty { get; } = new();

    private readonly Dictionary<string, Glyph> _glyphs = new(StringComparer.Ordinal);

    // letters a sheet usually has no glyph of, and what is drawn in their place
    private static readonly Dictionary<string, string> Substitutes = new(StringComparer.Ordinal)
    {
        ["ß"] = "SS", ["ẞ"] = "SS", ["Æ"] = "AE", ["æ"] = "AE", ["Œ"] = "OE", ["œ"] = "OE", ["Ĳ"] = "IJ", ["ĳ"] = "IJ",
        ["Ø"] = "O", ["ø"] = "O", ["Đ"] = "D", ["đ"] = "D", ["Ð"] = "D", ["ð"] = "D", ["Ł"] = "L", ["ł"] = "L", ["Ŀ"] = "L", ["ŀ"] = "L",
        ["Þ"] = "TH", ["þ"] = "TH", ["İ"] = "I", ["ı"] = "I", ["Ħ"] = "H", ["ħ"] = "H", ["Ŧ"] = "T", ["ŧ"] = "T", ["Ŋ"] = "N", ["ŋ"] = "N",
        ["ĸ"] = "K", ["Ə"] = "A", ["ə"] = "A", ["’"] = "'", ["‘"] = "'", ["`"] = "'", ["´"] = "'",
        ["‐"] = "-", ["‑"] = "-", ["–"] = "-", ["—"] = "-"
    };

    // The settings file that goes with a sheet picture: name.png → name.json
    public static string SettingsFile(string picture) => Path.ChangeExtension(picture, ".json");

    // A font from a sheet picture and its settings file (or the default settings where there is none)
    public static FontSheet Load(string picture, bool numbers)
    {
        string settingsFile = SettingsFile(picture);
        SheetSettings settings;
        try
        {
            settings = File.Exists(settingsFile) ? SheetSettings.Read(File.ReadAllText(settingsFile), numbers) : SheetSettings.Default(numbers);
        }
        catch (JsonException broken)
        {
            // Broken JSON is reported as bad data naming the settings file, so callers catch one
            // exception type for every bad sheet.
            throw new InvalidDataException($"{Path.GetFileName(settingsFile)} isn't valid JSON ({broken.Message})");
        }
        return From(Png.Read(picture), settings, numbers);
    }

    // A font from a picture already read and its settings
    public static FontSheet From(Picture picture, SheetSettings settings, bool numbers)
    {
        var font = new FontSheet { Settings = settings };
        // the characters of each row of the sheet, as the settings name them
        var rows = settings.Characters.Select(row => Elements(row).Where(c => !string.IsNullOrWhiteSpace(c)).ToList()).ToArray();
        if (rows.All(row => row.Count == 0))
        {
            throw new InvalidDataException("the sheet's settings name no characters");
        }
        for (int i = 0; i < rows.Length; i++)
        {
            // The long product keeps i * Height from overflowing, and the integer division makes
            // the bands tile with no gap. For example, a height of 300 in 4 rows gives 0-75,
            // 75-150, 150-225 and 225-300.
            int top = (int)((long)i * picture.Height / rows.Length);
            int bottom = (int)((long)(i + 1) * picture.Height / rows.Length);
            var cells = Characters(picture, top, bottom, rows[i].Count);
            for (int column = 0; column < rows[i].Count; column++)
            {
                string character = rows[i][column];
                // Fewer cells than named characters leaves the trailing names without a glyph.
                if (column >= cells.Count)
                {
                    // the last characters of the last row are optional (`optional` in the settings file)
                    if (i < rows.Length - 1 || column < rows[i].Count - settings.Optional)
                    {
                        font.Empty.Add(character);
                    }
                }
                else
                {
                    var glyph = Cut(picture, cells[column].Left, top, cells[column].Right, bottom);
                    // A name given twice keeps the later cell's glyph.
                    font._glyphs[character] = glyph;
                    // An outline counts only where some pixel reaches 64 (Ink * 8), so faint green
                    // fringes don't switch outlines on.
                    font.HasOutline |= glyph.MostOutline >= Ink * 8;
                }
            }
        }
        if (font._glyphs.Count == 0)
        {
            throw new InvalidDataException("the sheet has no characters (nothing red or green in it)");
        }
        // where the letters are on the line: from the upper case (or the digits), falling back to all characters where there are none
        var body = font._glyphs.Where(g => g.Key.Length == 1 && (numbers ? g.Key[0] is >= '0' and <= '9' : g.Key[0] is >= 'A' and <= 'Z')).Select(g => g.Value).ToList();
        // _glyphs is non-empty here, so Median always gets at least one value.
        if (body.Count == 0)
        {
            body = font._glyphs.Values.ToList();
        }
        font.Top = Median(body.Select(g => g.Top));
        font.Bottom = Median(body.Select(g => g.Bottom));
        // A body under 2 pixels would make scaling to the line height meaningless.
        if (font.Bottom - font.Top < 2)
        {
            throw new InvalidDataException("the sheet's characters are too small to use");
        }
        return font;
    }

    // The glyphs of a text, with null for a gap (never two in a row, none at the ends); characters the font can't draw go into `missing`
    public List<Glyph?> Glyphs(string text, ISet<string>? missing = null)
    {
        var glyphs = new List<Glyph?>();
        // a sheet without a dash leaves dashes as gaps
        bool minus = _glyphs.ContainsKey("-");
        foreach (string item in Elements(text ?? ""))
        {
            // Substitutes that map to "-", such as the en dash, become gaps as well when the sheet
            // has no dash.
            if (string.IsNullOrWhiteSpace(item) || !minus && (item == "-" || (Substitutes.GetValueOrDefault(item) ?? "") == "-"))
            {
                // A gap is added only after a glyph, so there are no leading gaps and never two in
                // a row.
                if (glyphs.Count > 0 && glyphs[^1] != null)
                {
                    glyphs.Add(null);
                }
            }
            else if (!Add(item, glyphs, substitute: true))
            {
                missing?.Add(item);
            }
        }
        // Trailing gaps are trimmed here, because they can't be known while walking.
        while (glyphs.Count > 0 && glyphs[^1] == null)
        {
            glyphs.RemoveAt(glyphs.Count - 1);
        }
        return glyphs;
    }

    // a character or what's drawn in its place: the character itself, then its upper case, then its substitute, then the base letter of its
    // decomposed form
    private bool Add(string character, List<Glyph?> glyphs, bool substitute)
    {
        // Only ToUpperInvariant is tried, so a sheet of only lower case letters doesn't serve
        // upper case text.
        if (_glyphs.TryGetValue(character, out var glyph) || _glyphs.TryGetValue(character.ToUpperInvariant(), out glyph))
        {
            glyphs.Add(glyph);
            return true;
        }
        // Parts of a substitute and decomposed base letters are looked up directly, which stops
        // any chain of substitutions.
        if (!substitute)
        {
            return false;
        }
        if (Substitutes.TryGetValue(character, out string? parts))
        {
            // All or nothing: for "Æ" → "AE" with only an A on the sheet, the A already added is
            // removed again.
            int mark = glyphs.Count;
            if (Elements(parts).All(part => Add(part, glyphs, substitute: false)))
            {
                return true;
            }
            glyphs.RemoveRange(mark, glyphs.Count - mark);
            return false;
        }
        string letter = character.Normalize(NormalizationForm.FormD);
        // FormD puts the base letter first, e.g. "É" → "E" + accent. The inequality skips
        // characters that don't decompose, whose lookup already failed above.
        return letter.Length > 0 && letter[..1] != character && Add(letter[..1], glyphs, substitute: false);
    }

    // The text elements of a text (surrogate pairs and combining marks kept together), canonically composed first
    private static List<string> Elements(string text)
    {
        var elements = new List<string>();
        // Composing first lets "E" + combining acute match a sheet key written as "É".
        var enumerator = StringInfo.GetTextElementEnumerator(text.Normalize(NormalizationForm.FormC));
        while (enumerator.MoveNext())
        {
            elements.Add(enumerator.GetTextElement());
        }
        return elements;
    }

    // how much of a pixel is ink: its alpha scaled by its red and green together
    private static int Covered(byte[] rgba, int at)
    {
        // Blue is ignored, and red + green is capped at 255. For example, alpha 200, red 100 and
        // green 0 give 200 * 100 / 255 = 78.
        int color = rgba[at] + rgba[at + 1];
        int alpha = rgba[at + 3];
        return color != 0 && alpha != 0 ? alpha * Math.Min(255, color) / 255 : 0;
    }

    // The cells of a row, left to right, split by columns without ink; where there are more cells than named characters, the closest
    // neighbors are joined
    private static List<(int Left, int Right)> Characters(Picture picture, int top, int bottom, int named)
    {
        // A column is inked if any row of the band has ink there, so a letter's separate parts
        // stay in one cell.
        bool[] inked = new bool[picture.Width];
        for (int y = top; y < bottom; y++)
        {
            int at = y * picture.Width * 4;
            for (int x = 0; x < picture.Width; x++, at += 4)
            {
                if (!inked[x] && Covered(picture.Rgba, at) >= Ink)
                {
                    inked[x] = true;
                }
            }
        }
        var cells = new List<(int Left, int Right)>();
        int start = -1;
        // Going one past the width closes a cell that touches the right edge.
        for (int x = 0; x <= picture.Width; x++)
        {
            bool ink = x < picture.Width && inked[x];
            if (ink && start < 0)
            {
                start = x;
            }
            else if (!ink && start >= 0)
            {
                cells.Add((start, x));
                start = -1;
            }
        }
        // Joins the pair with the narrowest gap, the leftmost on a tie, until the count fits. For
        // example, cells 0-10, 12-20 and 40-50 for two names become 0-20 and 40-50. A row naming
        // nothing shrinks to one cell.
        while (cells.Count > Math.Max(named, 1))
        {
            int closest = 0;
            for (int cell = 1; cell < cells.Count - 1; cell++)
            {
                if (cells[cell + 1].Left - cells[cell].Right < cells[closest + 1].Left - cells[closest].Right)
                {
                    closest = cell;
                }
            }
            cells[closest] = (cells[closest].Left, cells[closest + 1].Right);
            cells.RemoveAt(closest + 1);
        }
        return cells;
    }

    // A character cut out of the sheet: its red share is the fill, the rest of its ink the outline
    private static Glyph Cut(Picture picture, int left, int top, int right, int bottom)
    {
        int width = right - left;
        int height = bottom - top;
        // InkTop starts at the height, so a glyph without ink keeps InkTop = height and InkBottom
        // = 0.
        var glyph = new Glyph { Width = width, Height = height, Fill = new byte[width * height], Outline = new byte[width * height], InkTop = height };
        for (int y = 0; y < height; y++)
        {
            int at = ((top + y) * picture.Width + left) * 4;
            for (int x = 0; x < width; x++, at += 4)
            {
                int covered = Covered(picture.Rgba, at);
                if (covered != 0)
                {
                    int red = picture.Rgba[at];
                    // covered != 0 implies red + green > 0. For example, covered 200, red 150 and
                    // green 50 give fill 150 and outline 50.
                    int fill = covered * red / (red + picture.Rgba[at + 1]);
                    glyph.Fill[y * width + x] = (byte)fill;
                    glyph.Outline[y * width + x] = (byte)(covered - fill);
                    glyph.MostOutline = Math.Max(glyph.MostOutline, (byte)(covered - fill));
                    glyph.InkTop = Math.Min(glyph.InkTop, y);
                    glyph.InkBottom = y + 1;
                }
            }
        }
        // the letter's top and bottom from its solid fill, or from any ink where it has none
        bool filled = glyph.Fill.Any(f => f >= Body);
        (glyph.Top, glyph.Bottom) = Rows(glyph, filled, Body);
        // No solid fill: measure from any ink of at least Ink; with no ink at all, Top = height
        // and Bottom = 0.
        if (glyph.Bottom <= glyph.Top)
        {
            (glyph.Top, glyph.Bottom) = Rows(glyph, false, Ink);
        }
        return glyph;
    }

    // the first and past-the-last rows with a pixel of at least `least`
    private static (int Top, int Bottom) Rows(Glyph glyph, bool fillOnly, int least)
    {
        int top = glyph.Height;
        int bottom = 0;
        for (int y = 0; y < glyph.Height; y++)
        {
            for (int x = 0; x < glyph.Width; x++)
            {
                int at = y * glyph.Width + x;
                // Stops at the first pixel of a row; Bottom ends one past the last row with a hit.
                if ((fillOnly ? glyph.Fill[at] : glyph.Fill[at] + glyph.Outline[at]) >= least)
                {
                    top = Math.Min(top, y);
                    bottom = y + 1;
                    break;
                }
            }
        }
        return (top, bottom);
    }

    private static float Median(IEnumerable<int> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        int middle = sorted.Count / 2;
        // An even count averages the middle pair: 3, 5, 9, 10 → 7.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2f;
    }
}
