/*
 * Tests Composer drawing a name into an RGBA picture, GamePictures reading the game's own picture
 * from grid samples, and the path helpers of GraphicsConfig. The Picture and Edges helpers build
 * those samples: grey bands of rows counted from the bottom, plus half-covered edge pixels.
 */
using FM27Plugins;
using Xunit;

namespace KitFonts.Tests;

public class PictureTests
{
    private static readonly FontSheet Sheet = FontSheet.From(Host.Cells("ABCDEFGHIJKLMN", "OPQRSTUVWXYZ.'-"), SheetSettings.Default(numbers: false), numbers: false);
    private static readonly Rgb Orange = new(255, 128, 0);

    [Fact]
    public void ShrinksALineToItsMaxWidth()
    {
        var rgba = new Composer().Compose(512, Sheet, new string('W', 30), null, null, Orange, default, premultiplied: true, new Layout());

        // The columns holding any pixel with non-zero alpha; each pixel is four bytes, in rows of
        // 512.
        var inked = Enumerable.Range(0, 512).Where(x => Enumerable.Range(0, 512).Any(y => rgba[(y * 512 + x) * 4 + 3] != 0)).ToList();
        // Thirty W's are shrunk until their ink spans 430 to 441 columns, about 84 to 86 percent
        // of the picture.
        Assert.InRange(inked[^1] + 1 - inked[0], 430, 441);
        // The midpoint of the first and last inked columns, 254 to 256, shows the line stays
        // centred.
        Assert.InRange((inked[^1] + 1 + inked[0]) / 2f, 254, 256);
    }

    [Fact]
    public void ColoursEdgesStraightOrMultipliedByTheirAlpha()
    {
        // Copied so the second Compose call can't change what is compared, whether or not Compose
        // reuses its buffer.
        var multiplied = (byte[])new Composer().Compose(64, Sheet, "A", null, null, Orange, default, premultiplied: true, new Layout()).Clone();
        var straight = new Composer().Compose(64, Sheet, "A", null, null, Orange, default, premultiplied: false, new Layout());

        var edge = Enumerable.Range(0, 64 * 64).First(pixel => multiplied[pixel * 4 + 3] is > 50 and < 200) * 4;
        Assert.Equal(multiplied[edge + 3], straight[edge + 3]);
        // Orange's red is 255, so multiplied by alpha it equals alpha: 255 times a over 255.
        Assert.Equal(multiplied[edge + 3], multiplied[edge]);
        Assert.Equal([255, 128], straight[edge..(edge + 2)]);
        // straight alpha gives the see-through pixels a colour too, for filtering
        Assert.Equal([0, 0, 0, 0], multiplied[..4]);
        Assert.Equal([255, 128, 0, 0], straight[..4]);
    }

    [Fact]
    public void JudgesWhichWayUpAPictureIs()
    {
        var pictures = new GamePictures();
        // rows count from the bottom: the name above the number is the right way up
        Assert.True(pictures.Judge(Picture((18, 91), (104, 118)), [1, 0.5f, 0], "upright").Usable);
        Assert.True(pictures.Upright);
        // The tall band now lies above the short one, so the name sits below the number.
        pictures.Judge(Picture((37, 110), (10, 24)), [1, 0.5f, 0], "upside down");
        Assert.False(pictures.Upright);
        // a number alone, low in the picture
        pictures.Judge(Picture((18, 91)), [1, 0.5f, 0], "number");
        Assert.True(pictures.Upright);

        Assert.False(pictures.Judge(Picture((0, 128)), [1, 0.5f, 0], "opaque").Usable);
    }

    [Fact]
    public void ReadsTheTextsColourAndHowItIsStored()
    {
        var pictures = new GamePictures();
        // a grey of 0.5 that the picture holds as 188: gamma encoded, and its edges not multiplied by their alpha
        var picture = Picture((18, 91));
        Edges(picture, 188 / 255f);
        // 188 is 0.5 through the sRGB curve: about 0.735, times 255 gives 187.5, rounded to 188.
        var reading = pictures.Judge(picture, [0.5f, 0.5f, 0.5f], "grey");

        Assert.Equal(new Rgb(188, 188, 188), reading.Color);
        Assert.Equal(Stored.GammaEncoded, pictures.Stored);
        Assert.Equal(new Rgb(188, 188, 188), pictures.Bytes([0.5f, 0.5f, 0.5f]));
        // The edge pixels hold the full 188 at alpha 0.5, so the colour isn't multiplied; half of
        // it, about 94, shows that it is.
        Assert.False(pictures.Premultiplied);

        Edges(picture, 188 / 255f / 2);
        pictures.Judge(picture, [0.5f, 0.5f, 0.5f], "grey");
        Assert.True(pictures.Premultiplied);
    }

    [Fact]
    public void NormalizesSlotsAndFindsPathsInsideFolders()
    {
        // Spaces are trimmed, backslashes turned to slashes, the end slash dropped and graphics/
        // put in front; a slot already starting with Graphics, in any case, keeps its own text.
        Assert.Equal("graphics/kits/home", GraphicsConfig.Normalize(" \\kits\\home\\ "));
        Assert.Equal("Graphics/kits", GraphicsConfig.Normalize("Graphics/kits"));

        Assert.True(GraphicsConfig.IsInside("/fm/Mods/x/config.xml", "/fm/mods"));
        Assert.True(GraphicsConfig.IsInside("/fm/mods", "/fm/mods/"));
        // Case and a trailing slash don't matter, and a folder whose name only begins with the
        // other's isn't inside it.
        Assert.False(GraphicsConfig.IsInside("/fm/mods-backup/config.xml", "/fm/mods"));
    }

    /// <summary>Grid samples with these bands of rows (from the bottom) solid in grey, one column of four left clear for edges.</summary>
    private static float[] Picture(params (int From, int To)[] bands)
    {
        var samples = new float[GamePictures.Grid * GamePictures.Grid * 4];
        foreach (var (from, to) in bands)
        {
            for (var at = from * GamePictures.Grid * 4; at < to * GamePictures.Grid * 4; at += 4)
            {
                samples[at] = samples[at + 1] = samples[at + 2] = 188 / 255f;
                // Columns from 120 on stay clear for Edges, unless the band is as tall as the
                // grid, which fills them too.
                samples[at + 3] = at / 4 % GamePictures.Grid < 120 || to - from == GamePictures.Grid ? 1 : 0;
            }
        }
        return samples;
    }

    /// <summary>Half-covered pixels in the clear column, of this colour.</summary>
    private static void Edges(float[] samples, float colour)
    {
        for (var row = 20; row < 30; row++)
        {
            var at = (row * GamePictures.Grid + 121) * 4;
            samples[at] = samples[at + 1] = samples[at + 2] = colour;
            samples[at + 3] = 0.5f;
        }
    }
}
