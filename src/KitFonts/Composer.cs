namespace KitFonts;

/// <summary>Where the text goes on the 512-px layer: the lines' centre x, each line's top and height, and the
/// widest a line may be before it shrinks to fit. All values are in 512-px units.</summary>
internal sealed class Layout
{
    public const float Panel = 512, Split = 128;

    public float CenterX = 255F;
    public float NameTop = 43.2F;
    public float NameHeight = 54.3F;
    public float NumberTop = 148.8F;
    public float NumberHeight = 292.2F;
    public float MaxWidth = 440F;  // a line wider than this scales down to fit
}

/// <summary>A colour, 0-255 per channel.</summary>
internal readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>Composes the text layer as RGBA (rows from the top, as on screen): the two sheets' letters drawn
/// with sub-pixel placement — each letter is sampled at its exact (fractional) rectangle with weighted source
/// texels — into a fill mask and an outline mask; the colour is then applied per pixel, with straight or
/// premultiplied alpha.</summary>
internal sealed class Composer
{
    // Reused for every rendered layer: Compose clears all three before drawing.
    private byte[] _fill = [];      // per pixel: the fill mask...
    private byte[] _outline = [];   // ...the outline mask
    private byte[] _rgba = [];      // ...and the colour pass's output

    public byte[] Compose(
        int size, FontSheet? letters, string? name,
        FontSheet? numbers, string? number,
        Rgb color, Rgb outlineColor,
        bool premultiplied, Layout layout)
    {
        // Every buffer has one byte per pixel, and the RGBA buffer has four. For example, size
        // 1024 gives 1,048,576 pixels and 4 MiB of RGBA.
        var pixels = size * size;
        // Reused across renders of the same size.
        if (_fill.Length != pixels)
        {
            _fill = new byte[pixels];
            _outline = new byte[pixels];
            _rgba = new byte[pixels * 4];
        }
        else
        {
            // Clearing is required because Draw max-blends into what is already there, and Colored
            // writes only non-transparent pixels. Stale values would otherwise survive into the
            // next layer.
            Array.Clear(_fill); Array.Clear(_outline); Array.Clear(_rgba);
        }

        if (letters != null) Line(size, letters, name, layout.NameTop, layout.NameHeight, layout);
        if (numbers != null) Line(size, numbers, number, layout.NumberTop, layout.NumberHeight, layout);
        // The returned array is the reused buffer, so the next Compose overwrites what the caller
        // holds.
        return Colored(size, color, outlineColor, premultiplied);
    }

    // One line of text: the sheet's body height fills the band (times the sheet's Size), centred on the band's
    // middle and on CenterX, moved by the sheet's offsets. A line wider than MaxWidth shrinks horizontally to fit.
    private void Line(int size, FontSheet sheet, string? text, float top, float height, Layout layout)
    {
        var glyphs = sheet.Glyphs(text, null);
        if (glyphs.Count == 0) return;  // nothing to draw

        var settings = sheet.Settings;
        // Layout units map to pixels by size / 512. For example, a 1024 layer gives 2.
        var canvas = size / Layout.Panel;
        // fit maps sheet texels to pixels, and cap is the body height in pixels (height × Size ×
        // canvas). For example, height 54.3, Size 1, canvas 1 and BodyHeight 100 give fit 0.543
        // and cap 54.3.
        var fit = height * settings.Size * canvas / sheet.BodyHeight;
        var cap = sheet.BodyHeight * fit;

        // Spacing and Space are fractions of the cap height. Spacing fills the gaps between
        // glyphs, Count − 1 of them.
        var advance = settings.Spacing * cap;
        var width = advance * (glyphs.Count - 1);
        foreach (var glyph in glyphs) width += glyph == null ? settings.Space * cap : glyph.Width * fit;
        var shrink = Math.Min(1F, layout.MaxWidth * canvas / width);

        // x is the left edge of the shrunk line. Only the horizontal scale shrinks; height stays
        // at fit.
        var x = (layout.CenterX + settings.OffsetX) * canvas - width * shrink / 2;
        var y = ((top + height / 2) + settings.OffsetY) * canvas - cap / 2;
        foreach (var glyph in glyphs)
        {
            if (glyph != null)
            {
                // Subtracting Top × fit puts the sheet's body top, not its cell top, at y.
                Draw(size, glyph, x, y - sheet.Top * fit, fit * shrink, fit);
                x += glyph.Width * fit * shrink;
            }
            else x += settings.Space * cap * shrink;
            x += advance * shrink;
        }
    }

    private void Draw(int size, Glyph glyph, float left, float top, float scaleX, float scaleY)
    {
        var columns = Taps.For(glyph.Width, left, scaleX, size);
        var rows = Taps.For(glyph.Height, top, scaleY, size);
        var hasOutline = glyph.MostOutline > 0;  // a glyph with no outline skips that plane per sample
        // A row whose samples all lie outside the glyph's inked rows can't change a mask, so it is skipped.
        for (var r = 0; r < rows.Count; r++)
        {
            var rowStart = rows.Start[r];
            var rowEnd = rows.Start[r + 1];
            if (rowStart == rowEnd) continue;  // no samples: contributes nothing
            // Indices within a row's range ascend, so its first and last index bound all of them.
            // InkBottom is exclusive.
            if (rows.Index[rowEnd - 1] < glyph.InkTop || rows.Index[rowStart] >= glyph.InkBottom) continue;  // no ink in these rows

            // Columns before columns.First lie off the canvas and have no taps.
            var target = (rows.First + r) * size + columns.First;
            for (var c = 0; c < columns.Count; c++)
            {
                var fill = 0F;
                var outline = 0F;
                for (var y = rowStart; y < rowEnd; y++)
                {
                    var source = rows.Index[y] * glyph.Width;
                    var rowWeight = rows.Weight[y];
                    for (var x = columns.Start[c]; x < columns.Start[c + 1]; x++)
                    {
                        var weight = rowWeight * columns.Weight[x];
                        var at = source + columns.Index[x];
                        fill += glyph.Fill[at] * weight;
                        if (hasOutline) outline += glyph.Outline[at] * weight;
                    }
                }
                // The +0.5 rounds to the nearest value, and Min clamps at 255.
                var fillByte = (byte)Math.Min(255F, fill + 0.5F);
                var outlineByte = (byte)Math.Min(255F, outline + 0.5F);
                // Max blending keeps overlapping letters from adding up to a darker mask.
                if (fillByte > _fill[target]) _fill[target] = fillByte;  // max blending
                if (outlineByte > _outline[target]) _outline[target] = outlineByte;
                target++;
            }
        }
    }

    private byte[] Colored(int size, Rgb color, Rgb outlineColor, bool premultiplied)
    {
        var rgba = _rgba;
        for (int pixel = 0, at = 0; pixel < _fill.Length; pixel++)
        {
            var fillA = _fill[pixel];
            // The outline is capped so that fill + outline ≤ 255. For example, fill 200 and
            // outline 180 become outline 55, giving alpha 255.
            var outlineA = Math.Min((int)_outline[pixel], 255 - fillA);
            var a = fillA + outlineA;
            if (a != 0)
            {
                // The outline only takes what the fill leaves. The RGB divides by 255 for premultiplied alpha,
                // by the pixel's alpha for straight alpha.
                var basis = premultiplied ? 255 : a;
                // basis / 2 rounds the division. Example with fill 128 and red 255: premultiplied
                // gives (32640+127)/255 = 128, while straight gives (32640+64)/128 = 255.
                rgba[at] = (byte)((fillA * color.R + outlineA * outlineColor.R + basis / 2) / basis);
                rgba[at + 1] = (byte)((fillA * color.G + outlineA * outlineColor.G + basis / 2) / basis);
                rgba[at + 2] = (byte)((fillA * color.B + outlineA * outlineColor.B + basis / 2) / basis);
                rgba[at + 3] = (byte)a;
            }
            at += 4;
        }

        // Under straight alpha, filtered reads also blend the RGB of transparent pixels, so give them a colour.
        if (!premultiplied) Bleed(size, rgba, color);
        return rgba;
    }

    /// <summary>Every fully transparent pixel takes the RGB of its most opaque neighbour, or the design colour when it has
    /// none — so filtered reads at the letters' edges blend towards the letters' own colours.</summary>
    private static void Bleed(int size, byte[] rgba, Rgb color)
    {
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var i = (y * size + x) * 4;
                if (rgba[i + 3] != 0) continue;

                int best = -1, bestAlpha = 0;
                // This scans a 3×3 block clipped at the edges. Filling in place is
                // order-independent, because only pixels with alpha > 0 can be a source and their
                // RGB never changes here.
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(size - 1, y + 1); ny++)
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(size - 1, x + 1); nx++)
                    {
                        int j = (ny * size + nx) * 4;
                        if (rgba[j + 3] > bestAlpha) { bestAlpha = rgba[j + 3]; best = j; }
                    }

                if (best >= 0)
                {
                    rgba[i] = rgba[best];
                    rgba[i + 1] = rgba[best + 1];
                    rgba[i + 2] = rgba[best + 2];
                }
                else
                {
                    rgba[i] = color.R;
                    rgba[i + 1] = color.G;
                    rgba[i + 2] = color.B;
                }
            }
        }
    }

    /// <summary>Per output pixel along one axis: the source texels it reads (index, share), with Start marking each
    /// pixel's range; pixels outside the canvas are left out. At a scale of 1 or more each output pixel reads the two
    /// texels around its mapped centre, linearly weighted; below 1 it reads every texel it overlaps, weighted by the
    /// overlap's share.</summary>
    private sealed class Taps
    {
        public int First, Count;
        public int[] Start = null!, Index = null!;
        public float[] Weight = null!;

        public static Taps For(int length, float offset, float scale, int limit)
        {
            var taps = new Taps();
            // first and last span the pixels the glyph touches, clipped to [0, limit). A glyph
            // entirely off the canvas gives Count 0.
            var first = Math.Max(0, (int)MathF.Floor(offset));
            var last = Math.Min(limit, (int)MathF.Ceiling(offset + length * scale));
            taps.First = first;
            taps.Count = Math.Max(0, last - first);

            taps.Start = new int[taps.Count + 1];
            var index = new List<int>();
            var weight = new List<float>();
            for (var p = 0; p < taps.Count; p++)
            {
                taps.Start[p] = index.Count;
                // from and to are the output pixel's extent in texel coordinates.
                var from = (first + p - offset) / scale;
                var to = (first + p + 1 - offset) / scale;
                if (scale >= 1F)
                {
                    // The −0.5 puts texel centres at i + 0.5. For example, scale 2, offset 0 and
                    // pixel 0 give center −0.25: texel 0 gets 0.75, and texel −1 (0.25) is
                    // dropped, so edges fade.
                    var center = (from + to) / 2 - 0.5F;
                    var lower = (int)MathF.Floor(center);
                    var share = center - lower;
                    Add(index, weight, lower, 1F - share, length);
                    Add(index, weight, lower + 1, share, length);
                    continue;
                }

                // For example, at scale 0.5 pixel 0 covers texels 0 and 1, each with a share of
                // 0.5.
                for (var i = (int)MathF.Floor(from); i < to; i++)
                {
                    var overlap = Math.Min(to, i + 1F) - Math.Max(from, i);
                    Add(index, weight, i, overlap / (to - from), length);
                }
            }
            // This sentinel lets Start[p + 1] close the last pixel's range.
            taps.Start[taps.Count] = index.Count;
            taps.Index = index.ToArray();
            taps.Weight = weight.ToArray();
            return taps;
        }

        private static void Add(List<int> index, List<float> weight, int at, float share, int length)
        {
            // Dropping out-of-range texels keeps every Index valid for the glyph arrays. Their
            // weight is lost rather than redistributed.
            if (at < 0 || at >= length || share <= 0) return;
            index.Add(at);
            weight.Add(share);
        }
    }
}
