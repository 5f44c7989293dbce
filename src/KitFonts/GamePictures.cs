namespace KitFonts;

// What the game's own number pictures tell: which way up they are stored, whether their colors are multiplied by the alpha,
// and how the kit's colors are stored in them
internal sealed class GamePictures
{
    /// <summary>
    /// Samples are Grid × Grid RGBA floats, one grid pixel for 4 of the picture's 512.
    /// </summary>
    public const int Grid = 128;
    private const int LineGap = 3;
    /// <summary>
    /// In the 512 scale, so a number line needs at least 38 grid rows (150 / 4 = 37.5).
    /// </summary>
    private const float NumberAtLeast = 150;
    public Stored Stored;
    public bool Upright = true;
    public bool Premultiplied = true;
    public Action<string, string> Log = (_, _) => { };

    public Reading Judge(float[] samples, float[] kitColor, string description, string? shown = null)
    {
        int pixels = Grid * Grid, opaque = 0;
        double red = 0, green = 0, blue = 0;
        var lines = new int[Grid];
        for (int pixel = 0, at = 0; pixel < pixels; pixel++, at += 4)
        {
            var sample = samples[at + 3];
            // Rows count pixels of alpha 0.5 or more for the line search. Only pixels of 0.98 or
            // more feed the average text color.
            lines[pixel / Grid] += sample >= 0.5f ? 1 : 0;
            if (sample < 0.98f)
            {
                continue;
            }
            opaque++;
            red += samples[at];
            green += samples[at + 1];
            blue += samples[at + 2];
        }
        // a number picture without a see-through background can't be drawn over
        if (opaque > pixels * 0.9)
        {
            Log("opaque", "the game's number picture has no see-through background, unlike FM 27.0's: fonts are left alone");
            return new Reading(false, default);
        }

        // Judgements carry over between calls; a picture that can't tell keeps the last one.
        Upright = WayUp(lines) ?? Upright;
        Rgb? color = null;
        if (opaque > 0)
        {
            var text = new Rgb(Byte(red / opaque), Byte(green / opaque), Byte(blue / opaque));
            color = text;
            Premultiplied = Multiplied(samples, text) ?? Premultiplied;
            Learn(kitColor, text);
        }
        Log("game picture", $"the game's number pictures: {description}, {(Upright ? "the right way up" : "stored upside down")}, " +
            $"colors {(Premultiplied ? "multiplied by" : "apart from")} the alpha; this one's text{(shown == null ? "" : $" ({shown})")} is at {Box(samples)}");
        return new Reading(true, color);
    }

    // whether a number picture is stored the right way up, from its inked lines: the tallest line is the number, and the name
    // is the next tallest; null where nothing is inked
    private static bool? WayUp(int[] rows)
    {
        var lines = new List<(int First, int Last)>();
        for (int line = 0; line < Grid; line++)
        {
            if (rows[line] == 0)
            {
                continue;
            }
            // Rows join a line across up to two empty rows: 10 and 13 join, 10 and 14 don't.
            if (lines.Count > 0 && line - lines[^1].Last <= LineGap)
            {
                lines[^1] = (lines[^1].First, line);
            }
            else
            {
                lines.Add((line, line));
            }
        }
        if (lines.Count == 0)
        {
            return null;
        }
        // On equal heights the stable sort keeps the line with the lowest row index.
        var highest = lines.OrderByDescending(Reach).First();
        var bold = lines.Where(line => line != highest && Reach(line) >= 2).ToList();
        bool numbered = Reach(highest) * Layout.Panel / Grid >= NumberAtLeast;
        if (numbered && bold.Count > 0)
        {
            // Upright when the next tallest line lies at higher row indices than the number, as
            // Box reads row indices from the bottom of the picture up.
            return Centre(bold.OrderByDescending(Reach).First()) > Centre(highest);
        }
        // with a single line, which half of the picture it is in
        return numbered ? Centre(highest) < Grid / 2f : Centre(highest) > Grid / 2f;
    }

    private static float Centre((int First, int Last) line) => (line.First + line.Last + 1) / 2f;
    private static int Reach((int First, int Last) line) => line.Last - line.First + 1;

    // whether the half-covered pixels are nearer the text color multiplied by their alpha than the text color itself; null where the
    // text is too dark or too few pixels are half-covered to tell
    private static bool? Multiplied(float[] samples, Rgb text)
    {
        // For dark text, multiplying by the alpha changes the colour too little to tell the two
        // apart.
        if (Math.Max(text.R, Math.Max(text.G, text.B)) < 48)
        {
            return null;
        }
        double[] color = { text.R / 255d, text.G / 255d, text.B / 255d };
        double multiplied = 0, apart = 0;
        int edges = 0;
        for (int at = 0; at < samples.Length; at += 4)
        {
            float alpha = samples[at + 3];
            if (alpha < 0.2f || alpha > 0.8f)
            {
                continue;
            }
            edges++;
            for (int channel = 0; channel < 3; channel++)
            {
                multiplied += Math.Abs(samples[at + channel] - color[channel] * alpha);
                apart += Math.Abs(samples[at + channel] - color[channel]);
            }
        }
        // Fewer than 4 edge pixels are too few to judge; on a tie, multiplied wins.
        return edges < 4 ? null : multiplied <= apart;
    }

    // where the name and the number are in a number picture, in the picture's 512 pixel scale
    public string Box(float[] samples)
    {
        string Part(float from, float to)
        {
            int left = Grid, right = -1, top = Grid, bottom = -1;
            for (int row = 0; row < Grid; row++)
            {
                // Upright pictures keep their bottom line at index 0, so rows are flipped into
                // picture order.
                int y = Upright ? Grid - 1 - row : row;
                float at = (y + 0.5f) * Layout.Panel / Grid;
                // Each row is placed by its centre: row 31 sits at 126 (name) and row 32 at 130
                // (number).
                if (at < from || at >= to)
                {
                    continue;
                }
                for (int x = 0; x < Grid; x++)
                {
                    if (samples[(row * Grid + x) * 4 + 3] >= 0.5f)
                    {
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            const float scale = Layout.Panel / Grid;
            return right < 0 ? "nothing" : $"x {left * scale:0}-{(right + 1) * scale:0}, y {top * scale:0}-{(bottom + 1) * scale:0}";
        }
        const float scale = Layout.Panel / Grid;
        return $"name {Part(0, Layout.Split)}; number {Part(Layout.Split, Layout.Panel)} (of {Grid * scale:0}, to the nearest {scale:0})";
    }

    // which way of storing the kit's color matches the text color of the game's number picture
    private void Learn(float[] kitColor, Rgb text)
    {
        // Distance is the largest channel difference in 0-255. Reading candidates[1] needs Stored
        // to have at least two values.
        var candidates = Enum.GetValues<Stored>().OrderBy(stored => Distance(stored)).ToArray();
        int best = Distance(candidates[0]), next = Distance(candidates[1]);
        // A margin under 6 between the two best is too close to call, so Stored is kept.
        if (next - best < 6)
        {
            return;
        }
        if (best > 12)
        {
            Log($"colors|{text}", $"the game's number picture has #{text.R:X2}{text.G:X2}{text.B:X2} for a kit's number color of " +
                $"({kitColor[0]:0.000}, {kitColor[1]:0.000}, {kitColor[2]:0.000}): outline colors may be off");
            return;
        }
        if (candidates[0] != Stored)
        {
            Stored = candidates[0];
            Log($"stored|{Stored}", $"kit colors are stored in the game's number pictures {Stored switch { Stored.AsGiven => "as they are", Stored.GammaEncoded => "gamma encoded", _ => "gamma decoded" }}");
        }

        int Distance(Stored convention)
        {
            Rgb bytes = Bytes(kitColor, convention);
            return Math.Max(Math.Abs(bytes.R - text.R), Math.Max(Math.Abs(bytes.G - text.G), Math.Abs(bytes.B - text.B)));
        }
    }

    // a kit's color as the game's number pictures store it
    public Rgb Bytes(float[] kitColor) => Bytes(kitColor, Stored);

    private static Rgb Bytes(float[] kitColor, Stored stored)
    {
        byte Channel(float value)
        {
            value = Math.Clamp(value, 0, 1);
            if (stored == Stored.GammaEncoded)
            {
                // Standard sRGB encoding: 0.5 → 0.735 → 188.
                value = value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 1 / 2.4f) - 0.055f;
            }
            else if (stored == Stored.GammaDecoded)
            {
                // Standard sRGB decoding: 0.5 → 0.214 → 55.
                value = value <= 0.04045f ? value / 12.92f : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
            }
            return Byte(value);
        }
        return new Rgb(Channel(kitColor[0]), Channel(kitColor[1]), Channel(kitColor[2]));
    }

    /// <summary>
    /// Math.Round rounds halves to even: 0.5 * 255 = 127.5 → 128.
    /// </summary>
    private static byte Byte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
}

// whether a number picture can be drawn over, and its text color
internal sealed record Reading(bool Usable, Rgb? Color);

// how the game's number pictures store a kit's colors: as given, gamma encoded or gamma decoded
internal enum Stored { AsGiven, GammaEncoded, GammaDecoded }
