using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Graphics.KitNumber;
using FM.Match;

using FM27Plugins;

using HarmonyLib;

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

using SI.Match;

using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace KitFonts;

internal static partial class MatchFonts
{
    private static readonly string[] Kits = ["home", "away", "third"];

    private static readonly TimeSpan IndexWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SheetWait = TimeSpan.FromSeconds(20);

    private static readonly Composer Composer = new();

    // the game's own picture's look, judged from the pixels the game drew: a different size, format or colour is a different case
    private static readonly GamePictures GamePictures = new() { Log = Log };

    /// <summary>
    /// side of the sampling grid that GamePictures judges
    /// </summary>
    private const int Grid = GamePictures.Grid;

    private static Options _options = null!;

    // the kit iterator's state, read by reflection
    private static PropertyInfo _setup = null!, _owner = null!, _slot = null!, _panel = null!;

    // the batch iterator's state, when the game has one
    private static PropertyInfo? _batchCharacters, _batchOwner, _batchArray;

    private static Il2CppStructArray<Color32>? _pixels;
    private static nint _factory;
    private static long _matchId;
    private static nint _batch;
    private static int _failures;

    public static void Start(Harmony harmony, Options options)
    {
        _options = options;

        // Start stops with an exception when this iterator or its members aren't found; the batch
        // iterator below is optional
        var kit = typeof(MatchCharacterFactory).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(t => t.Name.StartsWith("_CreateKitAndCopyToTextureArray_d__", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("MatchCharacterFactory's CreateKitAndCopyToTextureArray iterator isn't there");

        _setup = kit.GetProperty("characterSetup") ?? throw new InvalidOperationException("the kit iterator has no characterSetup");
        _owner = kit.GetProperty("__4__this") ?? throw new InvalidOperationException("the kit iterator has no factory");
        _slot = kit.GetProperty("kitTextureIndex") ?? throw new InvalidOperationException("the kit iterator has no kitTextureIndex");
        // null when the iterator has no KitNumberRender; KitStep reads it through ?. so the panel
        // is then null
        _panel = kit.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(KitNumberRender))!;

        harmony.Patch(AccessTools.Method(kit, "MoveNext"), prefix: new HarmonyMethod(typeof(MatchFonts), nameof(KitStep)));

        var batch = typeof(MatchCharacterFactory).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
            .FirstOrDefault(t => t.Name.StartsWith("_CreateKits_d__", StringComparison.Ordinal));

        if (batch is not null)
        {
            try
            {
                _batchCharacters = batch.GetProperty("characters") ?? throw new MissingMemberException("characters");
                _batchOwner = batch.GetProperty("__4__this") ?? throw new MissingMemberException("factory");
                _batchArray = batch.GetProperties().FirstOrDefault(p => p.PropertyType == typeof(Texture2DArray))!;

                harmony.Patch(AccessTools.Method(batch, "MoveNext"), prefix: new HarmonyMethod(typeof(MatchFonts), nameof(BatchStep)));
            }
            catch (Exception ex)
            {
                // the single-kit patch stays in place when this one fails
                PluginLog.Error("couldn't patch the game's kit batch: fonts won't show (" + ex.Message + ")");
            }
        }

        // each of the game's ways of applying a kit's number picture, found by name and by the type of its kitNumberTexture
        // parameter: which of them are there depends on how the kits are rendered, so a missing optional one is no reason to stop
        Patch(harmony, typeof(KitMaterials), "ApplyLicensedKitWithNumberToTextureArray", "kits from the graphics folder");
        Patch(harmony, typeof(KitMaterials), "ApplyGenericKitToTextureArray", "the game's own kits");
        Patch(harmony, typeof(KitMaterials), "CompositeGenericKitToTextureArray", "the game's own kits", required: false);
        Patch(harmony, typeof(MatchCharacterFactory), "ApplyLicensedKit", "kits from the graphics folder", required: false);

        PluginLog.Info("custom fonts in matches on");
    }

    private static void Patch(Harmony harmony, Type type, string name, string kits, bool required = true)
    {
        try
        {
            var method = AccessTools.Method(type, name);
            if (method is null)
            {
                if (required)
                {
                    // caught below and logged like any other failure; a missing optional method is
                    // passed over without a word
                    throw new MissingMethodException("not found");
                }
                return;
            }
            // a method without a kitNumberTexture parameter isn't patched
            var parameter = method.GetParameters().FirstOrDefault(p => p.Name == "kitNumberTexture")?.ParameterType
                ?? throw new MissingMemberException("no kitNumberTexture");

            // Harmony passes a prefix the original's arguments by parameter name, so each prefix's
            // renderTarget, kitTextureIndex and kitNumberTexture must match the patched method's
            // names, and the ref type must be the one found here
            var prefix = type == typeof(MatchCharacterFactory) ? nameof(SwapInFactory)
                : parameter == typeof(Texture2D) ? nameof(SwapTexture2D)
                : nameof(SwapTexture);

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(MatchFonts), prefix));
        }
        catch (Exception ex)
        {
            PluginLog.Error($"couldn't patch {type.Name}.{name}: fonts won't show on {kits} ({ex.Message})");
        }
    }

    public static void KitStep(object __instance)
    {
        try
        {
            var factory = (MatchCharacterFactory)_owner.GetValue(__instance)!;
            if (factory is null)
            {
                return;
            }

            Started(factory);

            // keyed by texture slot: a later kit for the same slot replaces the earlier one
            Building[(int)_slot.GetValue(__instance)!] = new SlotKit(factory,
                (MatchCharacterSetup)_setup.GetValue(__instance)!,
                () => _panel?.GetValue(__instance) as KitNumberRender,
                () => null);
        }
        catch (Exception ex)
        {
            Failed(ex);
        }
    }

    // the game built every kit at once: note each character's slot from that batch, then let it carry on
    public static void BatchStep(object __instance)
    {
        try
        {
            var running = (Il2CppObjectBase)__instance;
            // MoveNext runs on every step of the same iterator; slots are noted only on the first
            // step of each run
            if (running.Pointer == _batch)
            {
                return;
            }

            var factory = (MatchCharacterFactory)_batchOwner!.GetValue(__instance)!;
            var characters = (Il2CppReferenceArray<MatchCharacterFactory.PreparedCharacter>)_batchCharacters!.GetValue(__instance)!;
            if (factory is null || characters is null)
            {
                return;
            }

            _batch = running.Pointer;
            Started(factory);

            // read when called rather than now, so it gets what the iterator holds at that moment;
            // always null when the iterator has no such property
            Func<Texture2DArray?> table = _batchArray == null ? () => null : () => _batchArray.GetValue(__instance) as Texture2DArray;
            for (var i = 0; i < characters.Length; i++)
            {
                var character = characters[i];
                if (character is not null)
                {
                    Building[character.KitTextureIndex] = new SlotKit(factory, character.Setup, () => null, table);
                }
            }
        }
        catch (Exception ex)
        {
            Failed(ex);
        }
    }

    private static void NewMatch(MatchCharacterFactory factory, long matchId)
    {
        _factory = factory.Pointer;
        _matchId = matchId;
        // these belong to one match; the old pictures are destroyed, not only dropped
        Building.Clear();
        Readings.Clear();
        foreach (var picture in Pictures.Values)
        {
            UnityEngine.Object.Destroy(picture);
        }
        Pictures.Clear();
        Drawn.Clear();

        // new font files: new renders
        FontIndex.Changed();
        // after Changed, so the lookups see the new files
        Preload(factory);
    }

    public static void SwapTexture2D(Texture2DArray renderTarget, int kitTextureIndex, ref Texture2D kitNumberTexture)
    {
        var picture = Swap(renderTarget, null, kitTextureIndex, kitNumberTexture);
        if (picture != null)
        {
            // the game's texture is replaced only when a picture was made
            kitNumberTexture = picture;
        }
    }

    public static void SwapTexture(Texture2DArray renderTarget, int kitTextureIndex, ref Texture kitNumberTexture)
    {
        var picture = Swap(renderTarget, null, kitTextureIndex, kitNumberTexture);
        if (picture != null)
        {
            kitNumberTexture = picture;
        }
    }

    // kits the factory applies itself: no texture array
    public static void SwapInFactory(MatchCharacterFactory __instance, int kitTextureIndex, ref Texture kitNumberTexture)
    {
        var picture = Swap(null, __instance, kitTextureIndex, kitNumberTexture);
        if (picture != null)
        {
            kitNumberTexture = picture;
        }
    }

    /// <summary>The kit each texture slot is being built for.</summary>
    private static readonly Dictionary<int, SlotKit> Building = [];

    /// <summary>Each slot's picture in this match.</summary>
    private static readonly Dictionary<int, Texture2D> Pictures = [];

    /// <summary>What reading each distinct number picture tells.</summary>
    private static readonly Dictionary<string, Reading> Readings = [];

    private sealed record SlotKit(MatchCharacterFactory Factory, MatchCharacterSetup Setup, Func<KitNumberRender?> Panel, Func<Texture2DArray?> Array);

    private static void Failed(Exception exception)
    {
        // only the first five failures are written out
        if (_failures++ < 5)
        {
            PluginLog.Warn(exception.ToString());
        }
    }

    // the fonts every kit uses, off this thread: a kit drawn before they're read still drawn fine, on the game's fonts
    private static void Preload(MatchCharacterFactory factory)
    {
        // only the home and away kits' fonts are read ahead
        var environment = factory.m_environmentSetup;
        foreach (var team in new[] { environment.homeTeamKit, environment.awayTeamKit })
        {
            foreach (var kind in new[] { FontIndex.Numbers, FontIndex.Letters })
            {
                var picture = Find(factory, team, kind);
                if (picture != null)
                {
                    // starts the read without waiting; the result isn't used here
                    _ = FontLibrary.Get(picture, kind == FontIndex.Numbers);
                }
            }
        }
    }

    /// <summary>
    /// any kitType outside 0 to 2 is taken as home
    /// </summary>
    private static string Kit(TeamKitSetup team) => team.kitType is >= 0 and <= 2 ? Kits[team.kitType] : Kits[0];

    /// <summary>The font file a team's font picture comes from: a file of theirs, or the bundled pack's.</summary>
    private static string? Find(MatchCharacterFactory factory, TeamKitSetup team, string kind) =>
        FontIndex.Find(team.teamID, Kit(team), factory.m_competitionId, kind, _options.TeamFontsFirst);

    /// <summary>The game's numbers and names, with the fonts' over them, as a picture the game shows instead: or null,
    /// when there's nothing to draw that the game won't itself.</summary>
    private static Texture2D? FontPicture(SlotKit kit, Texture game)
    {
        var factory = kit.Factory;
        var setup = kit.Setup;

        // only player kits of team 0, the home side, or 1, the away side
        if (setup.EntityKind != KitKind.Player || setup.teamID is not (0 or 1))
        {
            return null;
        }

        var environment = factory.m_environmentSetup;
        var team = setup.teamID == 0 ? environment.homeTeamKit : environment.awayTeamKit;
        var numbers = Find(factory, team, FontIndex.Numbers);
        var names = Find(factory, team, FontIndex.Letters);

        var printed = Sheet(numbers, numbers: true);
        var written = Sheet(names, numbers: false);
        if (printed is null && written is null)
        {
            return null;
        }

        var teamId = team.teamID;
        if (Logged.Add($"font|{teamId}|{team.kitType}|{factory.m_competitionId}|{numbers}|{names}"))
        {
            PluginLog.Info($"team {teamId} in its {Kit(team)} kit (competition {factory.m_competitionId}): numbers from {numbers ?? "the game"}, names from {names ?? "the game"}");
        }

        // only square pictures of a sensible size and a known format are drawn on
        var size = game.width;
        if (game.height != size || size < 16 || size > 4096 || !Known(game))
        {
            Log($"format|{game.width}|{game.height}|{FormatName(game)}",
                $"the game's number picture is {game.width}x{game.height} {FormatName(game)}, which this plugin doesn't know: fonts are left alone");
            return null;
        }

        // the panel's name and number when there is one, else the setup's
        var display = kit.Panel();
        // an empty name leaves names in the game's font, since Writes returns null for blank text
        var name = (display != null ? display.PlayerName : null) ?? setup.shirtName ?? "";
        // a shirt number of 0 or less gives no number
        var number = (display != null ? display.PlayerNumber : null) ?? (setup.shirtNumber > 0 ? setup.shirtNumber.ToString(CultureInfo.InvariantCulture) : "");

        // a sheet that lacks any glyph of its text isn't used
        written = Writes(written, name, names);
        printed = Writes(printed, number, numbers);

        if (printed is null && written is null)
        {
            return null;
        }

        var theirs = setup.kitSetup;

        // the number's colour as the game's own picture shows it; when that says nothing, the kit's own colour
        var reading = Read(game, theirs.shirtNumberColor, $"\"{name}\" {number}");
        if (!reading.Usable)
        {
            return null;
        }
        // a null colour, as when the picture couldn't be read, falls back to the kit's
        // shirtNumberColor
        var printedColor = reading.Color
            ?? GamePictures.Bytes(Channels(theirs.shirtNumberColor));
        var outline = GamePictures.Bytes(Channels(theirs.shirtNumberOutlineColor));

        var picture = Composer.Compose(size, written, name, printed, number, printedColor, outline, GamePictures.Premultiplied, _options.Layout);

        // with only one of the two drawn, the other half is kept as the game drew it
        var mixed = printed is not null && written is not null ? (bool?)null : written is null;
        var texture = AsTexture(game, picture, "Kit Fonts - " + number + " - " + name, keepName: mixed);
        if (texture == null)
        {
            return null;
        }

        if (_options.PictureFolder != null)
        {
            Save(game, picture, $"{teamId}_{number}_{name}");
        }

        return texture;
    }

    private static float[] Channels(Color colour) => [colour.r, colour.g, colour.b];

    private static FontSheet? Sheet(string? picture, bool numbers)
    {
        if (picture is null)
        {
            return null;
        }
        var task = FontLibrary.Get(picture, numbers);
        // blocks the calling thread up to SheetWait; a late sheet leaves this kit in the game's
        // font, logged once per font file
        if (!task.Wait(SheetWait))
        {
            Log("slow|" + picture, $"{picture} is still being read: the game's font is used meanwhile");
            return null;
        }
        return task.Result;
    }

    /// <summary>The sheet when it has every glyph of the text: otherwise null, and the text stays in the game's font.</summary>
    private static FontSheet? Writes(FontSheet? sheet, string text, string picture)
    {
        if (sheet == null || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // a set, so each absent glyph is named once
        HashSet<string> missing = [];
        sheet.Glyphs(text, missing);
        if (missing.Count == 0)
        {
            return sheet;
        }
        // logged once per font file and text
        Log("missing|" + picture + "|" + text, $"{picture} has no {string.Join(" ", missing)}: \"{text}\" stays in the game's font");
        return null;
    }

    private static Texture2D? AsTexture(Texture game, byte[] rgba, string name, bool? keepName)
    {
        var size = game.width;

        var upright = GamePictures.Upright;

        // the new picture takes the game's format, mip chain and colour space
        var base2D = game.TryCast<Texture2D>();
        var format = base2D != null ? base2D.format : TextureFormat.RGBA32;
        // a mip chain only when the game's picture has more than one level; sRGB when the game's
        // is
        var texture = new Texture2D(size, size, format, mipChain: game.mipmapCount > 1, linear: !Gamma(game));
        // Unity's bool test is false when the native texture wasn't made
        if (!texture)
        {
            Log($"texture|{size}|{format}", $"Unity couldn't make a {size}x{size} {format} texture: fonts are left alone");
            return null;
        }

        try
        {
            texture.name = name;
            // survives Resources.UnloadUnusedAssets while only the game holds it
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.filterMode = game.filterMode;
            texture.wrapMode = game.wrapMode;
            texture.anisoLevel = game.anisoLevel;

            // reused while the size stays the same
            if (_pixels == null || _pixels.Length != size * size)
            {
                _pixels = new Il2CppStructArray<Color32>(size * size);
            }
            var packed = _pixels.AsSpan();
            var image = MemoryMarshal.Cast<byte, Color32>(rgba.AsSpan());
            for (var y = 0; y < size; y++)
            {
                // rgba must hold size*size*4 bytes or a slice runs past its end; with Upright set,
                // texture row y takes composed row size-1-y
                image.Slice((upright ? size - 1 - y : y) * size, size).CopyTo(packed.Slice(y * size, size));
            }
            texture.SetPixels32(_pixels);
            var target = base2D == null ? game.TryCast<RenderTexture>() : null;
            // the game's strip is read into the CPU pixels before Apply uploads them; after Apply
            // the texture may no longer be readable
            if (keepName.HasValue && target != null)
            {
                var (firstRow, rows) = GamePart(size, keepName.Value);
                // the active render texture is put back even when ReadPixels throws
                var saved = RenderTexture.active;
                try
                {
                    RenderTexture.active = target;
                    texture.ReadPixels(new Rect(0, firstRow, size, rows), 0, firstRow, false);
                }
                finally
                {
                    RenderTexture.active = saved;
                }
            }
            // stays readable only if the game's picture was
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: !game.isReadable);

            // CopyTexture works on the GPU copy, so it comes after Apply: an Apply after it would
            // upload the CPU pixels over the kept strip
            if (keepName.HasValue && base2D != null)
            {
                KeepGamePart(base2D, texture, keepName.Value);
            }

            return texture;
        }
        catch
        {
            // the half-made texture isn't left behind; the exception still reaches the caller
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    private static bool Gamma(Texture texture) => GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat);

    private static bool Known(Texture game)
    {
        // 8-bit RGBA or BGRA pictures, uploaded or rendered
        if (game.TryCast<Texture2D>() is { } pixels)
        {
            return pixels.format is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32;
        }
        return game.TryCast<RenderTexture>() != null && game.graphicsFormat is GraphicsFormat.R8G8B8A8_SRGB or GraphicsFormat.R8G8B8A8_UNorm
            or GraphicsFormat.B8G8R8A8_SRGB or GraphicsFormat.B8G8R8A8_UNorm;
    }

    private static string FormatName(Texture game) =>
        game.TryCast<Texture2D>() is { } pixels ? pixels.format.ToString() : $"render texture {game.graphicsFormat}";

    private static (int firstRow, int rows) GamePart(int size, bool name)
    {
        // the name's strip scales with the picture, 128 rows of 512 or 64 of 256; the clamp keeps
        // both parts at least one row
        var part = Math.Clamp((int)MathF.Round(Layout.Split * size / Layout.Panel), 1, size - 1);
        var rows = name ? part : size - part;
        // rows count from the bottom: at size 512 with Upright set, the name's strip is rows 384
        // to 511 and the number's is the 384 rows from row 0; with Upright clear the two swap ends
        return ((name == GamePictures.Upright) ? size - rows : 0, rows);
    }

    /// <summary>Puts the game's own pixels back over the half that isn't drawn, at every mip level both pictures have.</summary>
    private static void KeepGamePart(Texture2D game, Texture2D texture, bool name)
    {
        var size = game.width;
        var (firstRow, rows) = GamePart(size, name);
        // levels run down from the last one both pictures have; at 512, level 2 is 128 rows high
        // and a strip from row 384 of 128 rows becomes 32 rows from row 96, clamped to stay inside
        // the level
        for (var level = Math.Min(game.mipmapCount, texture.mipmapCount); level-- > 0;)
        {
            var levelSize = Math.Max(1, size >> level);
            var firstAtLevel = Math.Min(firstRow >> level, levelSize - 1);
            var rowsAtLevel = Math.Min(Math.Max(1, rows >> level), levelSize - firstAtLevel);
            Graphics.CopyTexture(game, 0, level, 0, firstAtLevel, levelSize, rowsAtLevel, texture, 0, level, 0, firstAtLevel);
        }
    }

    /// <summary>What the game's own picture shows of the number's colour: judged once per picture size, format and colour.</summary>
    private static Reading Read(Texture game, Color color, string text)
    {
        // height is left out since only square pictures get here; colours round to three decimals,
        // so red 0.3001 and 0.3004 share one reading
        var identity = $"{game.width}|{(int)game.graphicsFormat}|{color.r:0.000}|{color.g:0.000}|{color.b:0.000}";
        if (Readings.TryGetValue(identity, out var cached))
        {
            return cached;
        }

        float[]? samples = null;
        try
        {
            samples = Samples(game);
        }
        catch (Exception ex)
        {
            Log("unreadable", "couldn't look at the game's number picture (" + ex.Message + "): assuming it is as in FM 27.0");
        }

        // no picture to look at: the game's own look is assumed
        var result = samples != null
            ? GamePictures.Judge(samples, Channels(color), $"{game.width}x{game.height} {FormatName(game)} ({(Gamma(game) ? "sRGB" : "linear")}, graphics format {(int)game.graphicsFormat}), {game.mipmapCount} mipmap level(s)", text)
            : new Reading(true, null);
        // stored even when nothing could be read, so the picture isn't looked at again until
        // Readings is cleared for a new match
        return Readings[identity] = result;
    }

    /// <summary>The picture's pixels on the grid: read directly when it's readable and shows ink, otherwise from a copy
    /// drawn through a render texture; null when neither shows any ink.</summary>
    private static float[]? Samples(Texture game)
    {
        var texture = game.TryCast<Texture2D>();
        // GetPixel throws on a texture that isn't readable, so those always go through Copy
        var samples = texture != null && texture.isReadable ? OnGrid(texture) : null;
        // a readable picture whose CPU pixels show no ink is still drawn through a render texture,
        // which shows what the GPU holds
        if (samples != null && HasInk(samples))
        {
            return samples;
        }
        var drawn = Copy(game);
        try
        {
            samples = OnGrid(drawn);
        }
        finally
        {
            UnityEngine.Object.Destroy(drawn);
        }
        return HasInk(samples) ? samples : null;
    }

    /// <summary>Whether the picture isn't simply empty: an empty one has no alpha anywhere.</summary>
    private static bool HasInk(float[] samples)
    {
        // alpha is every fourth value from index 3; half alpha or more counts as ink
        for (var i = 3; i < samples.Length; i += 4)
        {
            if (samples[i] >= 0.5f)
            {
                return true;
            }
        }
        return false;
    }

    // everything about this game is judged from these 128 by 128 pixels, sampled at each cell's centre
    private static float[] OnGrid(Texture2D texture)
    {
        var width = texture.width;
        var height = texture.height;
        var samples = new float[Grid * Grid * 4];
        var i = 0;
        for (var row = 0; row < Grid; row++)
        {
            // each cell's centre: in a 512-high picture row 0 samples y 2 and row 127 y 510; Min
            // keeps rounding inside the picture
            var y = Math.Min(height - 1, (int)((row + 0.5f) * height / Grid));
            for (var column = 0; column < Grid; column++, i += 4)
            {
                var colour = texture.GetPixel(Math.Min(width - 1, (int)((column + 0.5f) * width / Grid)), y);
                samples[i] = colour.r;
                samples[i + 1] = colour.g;
                samples[i + 2] = colour.b;
                samples[i + 3] = colour.a;
            }
        }
        return samples;
    }

    // a readable copy of the game's pixels, drawn through a temporary render texture so any format is handled
    private static Texture2D Copy(Texture texture)
    {
        var size = texture.width;
        var height = texture.height;
        var gamma = Gamma(texture);
        // ARGB32 in the source's own colour space, so the blit doesn't convert between sRGB and
        // linear and the bytes match the game's
        var rendered = RenderTexture.GetTemporary(size, height, 0, RenderTextureFormat.ARGB32,
            gamma ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        var saved = RenderTexture.active;
        // the caller owns the copy and destroys it
        var copy = new Texture2D(size, height, TextureFormat.RGBA32, mipChain: false, linear: !gamma);
        try
        {
            Graphics.Blit(texture, rendered);
            RenderTexture.active = rendered;
            copy.ReadPixels(new Rect(0, 0, size, height), 0, 0);
        }
        finally
        {
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rendered);
        }
        return copy;
    }

    // for the pack's author: what the plugin composed, and what the game was holding
    private static void Save(Texture game, byte[] rgba, string name)
    {
        try
        {
            var size = game.width;
            Directory.CreateDirectory(_options.PictureFolder!);
            // characters not allowed in a file name become '_', so team 3, number 10, name "A/B"
            // saves as 3_10_A_B.png
            var path = Path.Combine(_options.PictureFolder!, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
            Png.Write(path + ".png", size, size, rgba);

            var copy = Copy(game);
            try
            {
                var original = new byte[size * size * 4];
                for (var y = 0; y < size; y++)
                {
                    // flipped as the composed picture is, so both files face the same way
                    var row = (GamePictures.Upright ? size - 1 - y : y) * size * 4;
                    for (var x = 0; x < size; x++)
                    {
                        // the cast turns 0 to 1 channels into 0 to 255 bytes
                        var pixel = (Color32)copy.GetPixel(x, y);
                        original[row + x * 4] = pixel.r;
                        original[row + x * 4 + 1] = pixel.g;
                        original[row + x * 4 + 2] = pixel.b;
                        original[row + x * 4 + 3] = pixel.a;
                    }
                }
                Png.Write(path + " (game).png", size, size, original);
            }
            finally
            {
                UnityEngine.Object.Destroy(copy);
            }
        }
        catch (Exception ex)
        {
            Log("save", "couldn't save the pictures to " + _options.PictureFolder + ": " + ex.Message);
        }
    }

    private static void Log(string key, string message)
    {
        if (Logged.Add(key))
        {
            PluginLog.Info(message);
        }
    }

    private static readonly HashSet<string> Logged = [];
}
