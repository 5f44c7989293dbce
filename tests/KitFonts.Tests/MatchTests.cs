using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Match;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Xunit;

namespace KitFonts.Tests;

public class MatchTests
{
    private const string Letters = "ABCDEFGHIJKLMN", MoreLetters = "OPQRSTUVWXYZ.'-";

    /// <summary>Team 42's sheets, from a graphics folder that the plugin is loaded with.</summary>
    private static void Load(bool numbers = true)
    {
        var graphics = Host.Folder();
        Host.Sheet(Path.Combine(graphics, "letters.png"), Letters, MoreLetters);
        Host.Sheet(Path.Combine(graphics, "numbers.png"), "0123456789");
        Host.Config(graphics, numbers
            ? [("letters.png", "graphics/pictures/team/42/kit_fonts/letters"), ("numbers.png", "graphics/pictures/team/42/kit_fonts/numbers")]
            : [("letters.png", "graphics/pictures/team/42/kit_fonts/letters")]);
        Host.Load(graphics);
    }

    [Theory]
    [InlineData("generic kit")]
    [InlineData("licensed kit")]
    [InlineData("licensed kit on its character")]
    [InlineData("batch")]
    public void AHomePlayersKitGetsThePluginsPicture(string way)
    {
        Load();
        var factory = Host.Match();
        var setup = Host.Player(0, "SMITH", 10);
        setup.kitSetup.isLicensed = way.StartsWith("licensed");
        if (way.EndsWith("character"))
        {
            factory.m_kitTextureArray = null;
        }

        if (way == "batch")
        {
            factory.CreateKits(new Il2CppReferenceArray<MatchCharacterFactory.PreparedCharacter>([new() { KitTextureIndex = 3, Setup = setup }])).MoveNext();
        }
        var picture = (Texture2D)(way == "batch" ? KitMaterials.NumberPictures[3] : Host.Kit(factory, setup, 3));

        Assert.Equal("Kit Fonts - 10 - SMITH", picture.name);
        var ink = Pixels(picture).Where(pixel => pixel.a == 255).ToList();
        Assert.NotEmpty(ink);
        Assert.All(ink, pixel => Assert.Equal((Color32)Host.Orange, pixel));
    }

    [Fact]
    public void KeepsTheGamesPictureWhereTheSheetsDontDraw()
    {
        Load(numbers: false);
        var factory = Host.Match();

        Assert.StartsWith("the game's", Host.Kit(factory, Host.Player(0, "SMITH", 10, KitKind.Referee), 0).name);
        Assert.StartsWith("the game's", Host.Kit(factory, Host.Player(0, "SMITH&CO", 10), 1).name);
        Assert.StartsWith("the game's", Host.Kit(factory, Host.Player(1, "SMITH", 10), 2).name);
        Assert.Contains("has no &: \"SMITH&CO\" stays in the game's font", Host.Log);
        // nor is a picture of a format it doesn't know drawn on
        var unknown = new Texture2D(512, 512, TextureFormat.RGB24, false, false);
        KitMaterials.ApplyGenericKitToTextureArray(factory.m_kitTextureArray!, 1, unknown);
        Assert.Same(unknown, KitMaterials.NumberPictures[1]);
        Assert.Contains("the game's number picture is 512x512 RGB24, which this plugin doesn't know: fonts are left alone", Host.Log);

        // a name drawn in the sheet's font keeps the game's number
        var game = (Texture2D)Host.Kit(Host.Match(), Host.Player(0, "SMITH", 10), 3);
        Assert.Equal("Kit Fonts - 10 - SMITH", game.name);
        Assert.Equal((Color32)Host.Orange, (Color32)game.GetPixel(255, 512 - 300));
    }

    [Fact]
    public void MakesEachKitsPictureOnceAndReplacesItForAnother()
    {
        Load();
        var factory = Host.Match();
        var array = factory.m_kitTextureArray!;
        var made = Host.Kit(factory, Host.Player(0, "SMITH", 10), 5);
        var other = new Texture2D(512, 512, TextureFormat.RGBA32, false, false);

        // the same kit handed to another of the game's methods gets the picture already made
        KitMaterials.ApplyLicensedKitWithNumberToTextureArray(array, 5, other);
        Assert.Same(made, KitMaterials.NumberPictures[5]);
        // nor is it another factory's, or another texture array's for a kit of a batch
        new MatchCharacterFactory().ApplyLicensedKit(5, other);
        Assert.Same(other, KitMaterials.NumberPictures[5]);
        factory.CreateKits(new([new() { KitTextureIndex = 6, Setup = Host.Player(0, "JONES", 9) }])).MoveNext();
        KitMaterials.ApplyGenericKitToTextureArray(new Texture2DArray(512, 512, 1, TextureFormat.RGBA32, false), 6, other);
        Assert.Same(other, KitMaterials.NumberPictures[6]);

        // a new kit in the slot takes the slot's picture, and the old one is destroyed
        var next = Host.Kit(factory, Host.Player(0, "SMITH", 10), 5);
        Assert.NotSame(made, next);
        Assert.False(made);

        // a new match destroys the last one's pictures
        factory.m_matchId++;
        Host.Kit(factory, Host.Player(0, "SMITH", 10), 7);
        Assert.False(next);

        // a failure leaves the game its picture
        factory.m_environmentSetup = null!;
        Assert.StartsWith("the game's", Host.Kit(factory, Host.Player(0, "SMITH", 10), 8).name);
        Assert.Contains("System.NullReferenceException", Host.Log);
    }

    private static IEnumerable<Color32> Pixels(Texture2D picture)
    {
        for (var y = 0; y < picture.height; y++)
        {
            for (var x = 0; x < picture.width; x++)
            {
                yield return picture.GetPixel(x, y);
            }
        }
    }
}
