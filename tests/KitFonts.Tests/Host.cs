using BepInEx;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Match;
using HarmonyLib;
using UnityEngine;

// The plugin's state is static (FontIndex, MatchFonts, PluginLog): every test runs in one collection, one at a time.
[assembly: Xunit.CollectionBehavior(Xunit.CollectionBehavior.CollectionPerAssembly)]

namespace KitFonts.Tests;

/// <summary>The host's part: a game folder with the plugin's cfg and BepInEx's Load, the game's kits, and the pack's files.</summary>
internal static class Host
{
    public static readonly Color Orange = new(1, 0.5f, 0);

    private static readonly StringWriter Output = new();
    private static readonly TextWriter Console = TextWriter.Synchronized(Output);
    private static long _matches;

    static Host() => System.Console.SetOut(Console);

    /// <summary>All that the plugin has logged.</summary>
    public static string Log
    {
        get
        {
            lock (Console)
            {
                return Output.ToString();
            }
        }
    }

    public static string Folder() => Directory.CreateTempSubdirectory("kitfonts").FullName;

    /// <summary>Loads the plugin in a game folder of that name, its cfg pointing at the graphics folder, with no updates
    /// unless the settings (lines of the cfg's [Update]) say so; gives what it logged.</summary>
    public static string Load(string graphics, string settings = "", string game = "Football Manager 27")
    {
        var root = Path.Combine(Folder(), game);
        var config = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")).FullName;
        File.WriteAllText(Path.Combine(config, Plugin.GUID + ".cfg"), $"[General]\nGraphicsFolder = {graphics}\n[Update]\nAutoUpdate = false\n{settings}\n");
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        Paths.GameRootPath = root;
        var from = Log.Length;
        new Plugin().Load();
        FontIndex.Wait(TimeSpan.FromSeconds(15));
        return Log[from..];
    }

    /// <summary>A config.xml in the folder with these records.</summary>
    public static void Config(string folder, params (string From, string To)[] records)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.xml"),
            $"<record><list id=\"maps\">{string.Concat(records.Select(r => $"<record from=\"{r.From}\" to=\"{r.To}\"/>"))}</list></record>");
    }

    /// <summary>A sheet PNG of one solid red cell a character, in rows.</summary>
    public static string Sheet(string path, params string[] rows)
    {
        var picture = Cells(rows);
        Png.Write(path, picture.Width, picture.Height, picture.Rgba);
        return path;
    }

    /// <summary>Solid red cells, 12 by 16 pixels, 6 apart, in bands 24 high.</summary>
    public static Picture Cells(params string[] rows)
    {
        var width = rows.Max(row => row.Length) * 18;
        var rgba = new byte[width * rows.Length * 24 * 4];
        for (var row = 0; row < rows.Length; row++)
        {
            for (var cell = 0; cell < rows[row].Length; cell++)
            {
                for (var y = row * 24 + 4; y < row * 24 + 20; y++)
                {
                    for (var x = cell * 18 + 3; x < cell * 18 + 15; x++)
                    {
                        rgba[(y * width + x) * 4] = 255;
                        rgba[(y * width + x) * 4 + 3] = 255;
                    }
                }
            }
        }
        return new Picture(width, rows.Length * 24, rgba);
    }

    /// <summary>A new match of the home team 42 and the away team 43, in competition 7.</summary>
    public static MatchCharacterFactory Match()
    {
        var factory = new MatchCharacterFactory { m_competitionId = 7, m_matchId = ++_matches };
        factory.m_environmentSetup.homeTeamKit.teamID = 42;
        factory.m_environmentSetup.awayTeamKit.teamID = 43;
        return factory;
    }

    public static MatchCharacterSetup Player(int side, string name, int number, KitKind kind = KitKind.Player)
    {
        var setup = new MatchCharacterSetup { EntityKind = kind, teamID = side, shirtName = name, shirtNumber = number };
        setup.kitSetup.shirtNumberColor = Orange;
        return setup;
    }

    /// <summary>The number picture the game ends up with for a kit built through its kit iterator.</summary>
    public static Texture Kit(MatchCharacterFactory factory, MatchCharacterSetup setup, int slot)
    {
        factory.CreateKitAndCopyToTextureArray(setup, slot).MoveNext();
        return KitMaterials.NumberPictures[slot];
    }
}
