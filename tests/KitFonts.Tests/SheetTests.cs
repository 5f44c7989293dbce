/*
 * Tests how a font sheet is read: FontLibrary loading a PNG with or without its JSON settings,
 * SheetSettings parsing and clamping, and FontSheet cutting cells into glyphs, leaving out
 * optional characters and drawing missing ones from others.
 */
using Xunit;

namespace KitFonts.Tests;

public class SheetTests
{
    [Fact]
    public async Task ReadsASheetWithAndWithoutItsSettings()
    {
        Host.Load(Host.Folder());
        var picture = Host.Sheet(Path.Combine(Host.Folder(), "numbers.png"), "0123456789");

        // With no settings file each of the ten digits gets one glyph, with a body height of 16.
        var plain = await FontLibrary.Get(picture, numbers: true);
        Assert.Equal(10, plain.Count);
        Assert.Equal(16, plain.BodyHeight);
        Assert.Single(plain.Glyphs("7"));

        // The settings sit next to the picture under its name with .json, as the log below shows
        // for numbers.png.
        File.WriteAllText(FontSheet.SettingsFile(picture), """{ "characters": "9876543210", "size": 1.5 }""");
        var set = await FontLibrary.Get(picture, numbers: true);
        Assert.Equal(1.5f, set.Settings.Size);
        // the same picture mapped for letters too gets the letters' defaults
        Assert.Equal(0.15f, (await FontLibrary.Get(picture, numbers: false)).Settings.Spacing);

        File.WriteAllText(FontSheet.SettingsFile(picture), "{ \"size\": ");
        // Broken JSON gives null and a logged reason, not an exception.
        Assert.Null(await FontLibrary.Get(picture, numbers: true));
        Assert.Contains("can't use " + picture + ": numbers.json isn't valid JSON", Host.Log);
    }

    [Fact]
    public void SettingsClampTheirValuesAndFailOnWrongOnes()
    {
        // Keys match in any case, comments and a trailing comma are accepted, and characters split
        // on line breaks with blank lines dropped.
        var settings = SheetSettings.Read("""{ "Size": 10, "spacing": -3, /* a comment */ "offsetx": 600, "characters": "AB\r\n\r\nCD", }""", numbers: false);
        // 10, -3 and 600 are clamped to 4, -1 and 512.
        Assert.Equal(4, settings.Size);
        Assert.Equal(-1, settings.Spacing);
        Assert.Equal(512, settings.OffsetX);
        Assert.Equal(["AB", "CD"], settings.Characters);
        // Optional is 0 when characters are given without it, 2 with the default characters, and
        // an explicit value is kept.
        Assert.Equal(0, settings.Optional);
        Assert.Equal(2, SheetSettings.Read("{}", numbers: false).Optional);
        Assert.Equal(1, SheetSettings.Read("""{ "optional": 1, "characters": "AB" }""", numbers: false).Optional);

        Assert.Throws<InvalidDataException>(() => SheetSettings.Read("""{ "size": "big" }""", true));
        // 1e40 is beyond a float's range of about 3.4e38.
        Assert.Throws<InvalidDataException>(() => SheetSettings.Read("""{ "space": 1e40 }""", true));
        Assert.Throws<InvalidDataException>(() => SheetSettings.Read("""{ "characters": ["", 5] }""", true));
        Assert.Throws<InvalidDataException>(() => SheetSettings.Read("""{ "characters": 5 }""", true));
        Assert.Throws<InvalidDataException>(() => SheetSettings.Read("[]", true));
    }

    [Fact]
    public void JoinsTheClosestCellsWhereARowHasMoreThanItNames()
    {
        // three blobs, 0-10, 12-20 and 40-50, for two characters
        var rgba = new byte[50 * 10 * 4];
        foreach (var x in Enumerable.Range(0, 10).Concat(Enumerable.Range(12, 8)).Concat(Enumerable.Range(40, 10)))
        {
            for (var y = 2; y < 8; y++)
            {
                rgba[(y * 50 + x) * 4] = rgba[(y * 50 + x) * 4 + 3] = 255;
            }
        }
        var sheet = FontSheet.From(new Picture(50, 10, rgba), new SheetSettings { Characters = ["AB"] }, numbers: false);

        // The blobs 0 to 9 and 12 to 19, two columns apart, are the closest pair and join into A,
        // 20 wide; 40 to 49 is B, 10 wide.
        Assert.Equal([20, 10], sheet.Glyphs("AB").Select(glyph => glyph!.Width));
    }

    [Fact]
    public void LeavesOutOnlyTheLastRowsOptionalCharacters()
    {
        var sheet = FontSheet.From(Host.Cells("ABCDEFGHIJKLMN", "OPQRSTUVWXYZ"), SheetSettings.Default(numbers: false), numbers: false);
        // The last row has 12 cells for 15 characters; with two optional, ' and - may be left out,
        // and . is reported empty.
        Assert.Equal(["."], sheet.Empty);

        var row = FontSheet.From(Host.Cells("ABCDEFGHIJKL", "OPQRSTUVWXYZ.'-"), SheetSettings.Default(numbers: false), numbers: false);
        // The missing M and N sit in the first row, where nothing is optional.
        Assert.Equal(["M", "N"], row.Empty);
    }

    [Fact]
    public void DrawsWhatItLacksFromSubstitutesAndBaseLetters()
    {
        var sheet = FontSheet.From(Host.Cells("AEIOU"), new SheetSettings { Characters = ["AEIOU"] }, numbers: false);
        var missing = new HashSet<string>();

        Assert.Equal(2, sheet.Glyphs("Æ").Count);
        Assert.Equal(sheet.Glyphs("E"), sheet.Glyphs("é"));
        Assert.Equal([sheet.Glyphs("A")[0], null, sheet.Glyphs("I")[0]], sheet.Glyphs(" A – I- "));
        // all or nothing: the I of IJ isn't drawn without its J
        Assert.Empty(sheet.Glyphs("Ĳ", missing));
        // The missing set collects what couldn't be drawn.
        Assert.Equal(["Ĳ"], missing);
    }
}
