namespace KitFonts;

/// <summary>One character's glyph, as alpha values at the font's height.</summary>
internal sealed class Glyph
{
    public int Width, Height;
    // One byte of alpha per pixel, row by row from the top.
    public byte[] Fill;
    public byte[] Outline;
    public int Top, Bottom;
    public int InkTop, InkBottom;
    public byte MostOutline;
}
