using StbImageSharp;
using StbImageWriteSharp;

namespace KitFonts;

/// <summary>A picture's pixels: 4 bytes a pixel (R G B A), rows from the top.</summary>
internal sealed record Picture(int Width, int Height, byte[] Rgba);

/// <summary>PNG files, read and written without Unity, so that they can be read off the main thread.</summary>
internal static class Png
{
    public static Picture Read(string path)
    {
        using var file = File.OpenRead(path);
        var image = ImageResult.FromStream(file, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return new Picture(image.Width, image.Height, image.Data);
    }

    public static void Write(string path, int width, int height, byte[] rgba)
    {
        using var file = File.Create(path);
        new ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
    }
}
