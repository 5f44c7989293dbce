/*
 * Reads the plugin's three settings from its BepInEx config, then starts the font index over the
 * graphics folder, patches the match with the options and starts the update check, in that order.
 * The graphics folder defaults to the game's own folder under the user's Documents, named with the
 * base class's Game.
 */
using BepInEx;
using FM27Plugins;

namespace KitFonts;

/// <summary>The plugin BepInEx loads: its settings, the font index, the match patches and the updates.</summary>
[BepInPlugin(GUID, "Kit Fonts", Version)]
public sealed class Plugin : FM27Plugin
{
    public const string GUID = "fm27.kitfonts";
    public const string Version = "1.0.0";

    protected override void Start()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var graphics = Config.Bind("General", "GraphicsFolder", Path.Combine(documents, "Sports Interactive", "Football Manager " + Game, "graphics"),
            "The game's graphics folder, whose config.xml files map the font sheets").Value;
        var pictures = Config.Bind("General", "PictureFolder", "",
            "Where each kit's composed picture and the game's own are saved, for a sheet's author; empty saves none").Value;
        var options = new Options
        {
            TeamFontsFirst = Config.Bind("General", "TeamFontsFirst", false,
                "A team's own font sheets before the competition's").Value,
            PictureFolder = string.IsNullOrEmpty(pictures) ? null : pictures,
        };

        FontIndex.Start(graphics);
        MatchFonts.Start(Harmony!, options);
        Updater.Run(Config, Version, "kitfonts");
    }
}
