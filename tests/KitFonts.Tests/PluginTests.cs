/*
 * Loads the plugin through Host and checks what it does on start: refusing another game version
 * and then patching nothing, telling the version by folder then by the game, saving pictures of a
 * kit, and its update checks, including clearing an update's leftover files and keeping the DLL
 * when a served manifest won't verify.
 */
using System.Net;
using System.Net.Sockets;
using FM.Match;
using FM27Plugins;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace KitFonts.Tests;

public class PluginTests
{
    /// <summary>
    /// The MoveNext method of MatchCharacterFactory's _CreateKitAndCopyToTextureArray_d__52, where
    /// the tests look for the plugin's Harmony prefix.
    /// </summary>
    private static readonly System.Reflection.MethodInfo KitStep =
        AccessTools.Method(typeof(MatchCharacterFactory._CreateKitAndCopyToTextureArray_d__52), "MoveNext");

    [Fact]
    public void LoadsAndPatchesTheGameInItsVersionOnly()
    {
        var refused = Host.Load(Host.Folder(), game: "Football Manager 26");
        Assert.Contains("Kit Fonts is for Football Manager 27 only (running in 26); not starting", refused);
        // GetPatchInfo gives null for a method never patched, hence the empty fallback.
        Assert.Empty(Harmony.GetPatchInfo(KitStep)?.Prefixes ?? []);

        var loaded = Host.Load(Host.Folder());
        Assert.Contains("Kit Fonts loaded", loaded);
        Assert.Single(Harmony.GetPatchInfo(KitStep).Prefixes);
    }

    [Fact]
    public void TellsTheVersionByTheFolderThenByTheGame()
    {
        // "Football Manager 270" is no version's folder, so the game's own version decides
        Assert.Contains("(running in an unknown version)", Host.Load(Host.Folder(), game: "Football Manager 270"));
        Application.version = "27.5.3.1";
        try
        {
            // A folder named Game tells no version, so Application.version decides; a folder
            // naming 26 wins over the game's 27.
            Assert.Contains("Kit Fonts loaded", Host.Load(Host.Folder(), game: "Game"));
            Assert.Contains("(running in 26)", Host.Load(Host.Folder(), game: "Football Manager 26"));
        }
        finally
        {
            // Application.version is static, so it is reset for the other tests.
            Application.version = "";
        }
    }

    [Fact]
    public void SavesTheComposedAndTheGamesPictures()
    {
        var graphics = Host.Folder();
        Host.Sheet(Path.Combine(graphics, "numbers.png"), "0123456789");
        Host.Config(graphics, ("numbers.png", "graphics/pictures/team/42/kit_fonts/numbers"));
        var saved = Path.Combine(Host.Folder(), "saved");
        Host.Load(graphics, $"[General]\nPictureFolder = {saved}");

        Host.Kit(Host.Match(), Host.Player(0, "A/B", 10), 0);

        // Team 42, number 10 and the name A/B, with the slash written as an underscore, name the
        // file.
        Assert.Equal(512, Png.Read(Path.Combine(saved, "42_10_A_B.png")).Width);
        Assert.Equal(512, Png.Read(Path.Combine(saved, "42_10_A_B (game).png")).Width);
    }

    [Fact]
    public void RefusesAnUpdateUrlThatIsNoServer()
    {
        var log = Host.Load(Host.Folder(), "AutoUpdate = true\nUpdateUrl = ftp://127.0.0.1/kitfonts");
        // The URL is shown with a slash added to its end.
        Assert.Contains("update: UpdateUrl ftp://127.0.0.1/kitfonts/ has to be https (or http on 127.0.0.1 / localhost); not checking for updates", log);
    }

    [Fact]
    public void RemovesTheLastUpdatesLeftovers()
    {
        var dll = typeof(Plugin).Assembly.Location;
        File.WriteAllText(dll + ".old", "");
        File.WriteAllText(dll + ".new", "");

        Host.Load(Host.Folder());

        Assert.False(File.Exists(dll + ".old"));
        Assert.False(File.Exists(dll + ".new"));
    }

    [Fact]
    public async Task KeepsThePluginWhenTheUpdateIsNotSigned()
    {
        // Binding to port 0 lets the system pick a free port, which is then released for the HTTP
        // server to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var served = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            // The sha256, size and signature fit no real DLL, so this manifest can't verify.
            var manifest = """{ "version": "9.0.0", "sha256": "00", "size": 1000, "signature": "c2lnbmVk" }"""u8.ToArray();
            context.Response.OutputStream.Write(manifest);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var dll = typeof(Plugin).Assembly.Location;
        var before = File.ReadAllBytes(dll);

        // Only log lines written after this load are searched.
        var from = Host.Log.Length;
        Host.Load(Host.Folder(), $"AutoUpdate = true\nUpdateUrl = http://127.0.0.1:{port}/kitfonts");
        // the check starts 20 s after the load
        for (var waited = 0; waited < 60 && !Host.Log[from..].Contains("update: 9.0.0 ignored"); waited++)
        {
            await Task.Delay(1000);
        }

        // The updater asked for latest.json under the UpdateUrl's path.
        Assert.Equal("/kitfonts/latest.json", await served);
        Assert.Contains("update: 9.0.0 ignored, its manifest isn't signed or doesn't add up", Host.Log[from..]);
        // The DLL is unchanged and no update is recorded as installed.
        Assert.Equal(before, File.ReadAllBytes(dll));
        Assert.Null(Updater.Installed);
    }
}
