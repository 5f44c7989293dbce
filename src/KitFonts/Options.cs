namespace KitFonts;

// the options the mod runs with
internal sealed class Options
{
    /// <summary>
    /// Plain fields: Layout starts as a new instance, PictureFolder as null.
    /// </summary>
    public bool TeamFontsFirst;
    public Layout Layout = new();
    public string? PictureFolder;
}
