// Stand-in for the game's match kit code, as Il2CppInterop exposes it: the types and members that the plugin reaches,
// and the plain work that the game does there, drawing each character's number picture and applying it with the kit.
using System.Globalization;
using System.Runtime.CompilerServices;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Graphics.KitNumber;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using UnityEngine;

namespace SI.Match
{
    public sealed class TeamKitSetup : Il2CppObjectBase
    {
        public int teamID { get; set; }
        /// <summary>0 home, 1 away, 2 third.</summary>
        public int kitType { get; set; }
    }

    public sealed class MatchEnvironmentSetup : Il2CppObjectBase
    {
        public TeamKitSetup homeTeamKit { get; set; } = new();
        public TeamKitSetup awayTeamKit { get; set; } = new();
    }
}

namespace FM.Graphics.CharacterBuilder.KitCreator
{
    public enum KitKind { Player, Referee }

    public sealed class KitSetup : Il2CppObjectBase
    {
        public Color shirtNumberColor { get; set; }
        public Color shirtNumberOutlineColor { get; set; }
        /// <summary>A kit from the graphics folder rather than one of the game's own.</summary>
        public bool isLicensed { get; set; }
    }

    public sealed class MatchCharacterSetup : Il2CppObjectBase
    {
        public KitKind EntityKind { get; set; }
        /// <summary>0 home, 1 away.</summary>
        public int teamID { get; set; }
        public string? shirtName { get; set; }
        public int shirtNumber { get; set; }
        public KitSetup kitSetup { get; set; } = new();
    }
}

namespace FM.Graphics.KitNumber
{
    /// <summary>Draws a kit's number picture: the name and the number as solid blocks where they go on the shirt.</summary>
    public sealed class KitNumberRender : Il2CppObjectBase
    {
        private const int Size = 512;

        public string? PlayerName { get; set; }
        public string? PlayerNumber { get; set; }

        internal Texture2D Draw(Color colour)
        {
            var picture = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: false, linear: false) { name = $"the game's {PlayerNumber} {PlayerName}" };
            var pixels = new Il2CppStructArray<Color32>(Size * Size);
            // rows from the top of the shirt: the name's line, then the number's
            Block(pixels.AsSpan(), PlayerName, 24, 43, 97, colour);
            Block(pixels.AsSpan(), PlayerNumber, 110, 149, 441, colour);
            picture.SetPixels32(pixels);
            picture.Apply();
            return picture;
        }

        private static void Block(Span<Color32> pixels, string? text, int perCharacter, int top, int bottom, Color32 colour)
        {
            var width = Math.Min(440, perCharacter * (text?.Length ?? 0));
            for (var row = top; row < bottom; row++)
            {
                // Unity counts rows from the bottom
                pixels.Slice((Size - 1 - row) * Size + 255 - width / 2, width).Fill(colour);
            }
        }
    }
}

namespace FM.Graphics
{
    public static class KitMaterials
    {
        /// <summary>The number picture each kit slot was last handed: what the game ended up with.</summary>
        public static readonly Dictionary<int, Texture> NumberPictures = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyLicensedKitWithNumberToTextureArray(Texture2DArray renderTarget, int kitTextureIndex, Texture2D kitNumberTexture) =>
            NumberPictures[kitTextureIndex] = kitNumberTexture;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyGenericKitToTextureArray(Texture2DArray renderTarget, int kitTextureIndex, Texture kitNumberTexture) =>
            NumberPictures[kitTextureIndex] = kitNumberTexture;
    }
}

namespace FM.Match
{
    public sealed class MatchCharacterFactory : Il2CppObjectBase
    {
        public MatchEnvironmentSetup m_environmentSetup { get; set; } = new();
        public int m_competitionId { get; set; }
        public long m_matchId { get; set; }
        /// <summary>The texture array the kits are built into; without one, a licensed kit goes on its character directly.</summary>
        public Texture2DArray? m_kitTextureArray { get; set; } = new(512, 512, 32, TextureFormat.RGBA32, false);

        /// <summary>The coroutine that builds one character's kit.</summary>
        public _CreateKitAndCopyToTextureArray_d__52 CreateKitAndCopyToTextureArray(MatchCharacterSetup characterSetup, int kitTextureIndex) =>
            new() { __4__this = this, characterSetup = characterSetup, kitTextureIndex = kitTextureIndex };

        /// <summary>The coroutine that builds every character's kit at once.</summary>
        public _CreateKits_d__51 CreateKits(Il2CppReferenceArray<PreparedCharacter> characters) => new() { __4__this = this, characters = characters };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyLicensedKit(int kitTextureIndex, Texture kitNumberTexture) => KitMaterials.NumberPictures[kitTextureIndex] = kitNumberTexture;

        private void BuildKit(MatchCharacterSetup setup, int slot, KitNumberRender panel, Texture2DArray? target)
        {
            panel.PlayerName = setup.shirtName;
            panel.PlayerNumber = setup.shirtNumber > 0 ? setup.shirtNumber.ToString(CultureInfo.InvariantCulture) : "";
            var picture = panel.Draw(setup.kitSetup.shirtNumberColor);
            if (!setup.kitSetup.isLicensed) KitMaterials.ApplyGenericKitToTextureArray(target!, slot, picture);
            else if (target is null) ApplyLicensedKit(slot, picture);
            else KitMaterials.ApplyLicensedKitWithNumberToTextureArray(target, slot, picture);
        }

        public sealed class PreparedCharacter : Il2CppObjectBase
        {
            public int KitTextureIndex { get; set; }
            public MatchCharacterSetup Setup { get; set; } = new();
        }

        public sealed class _CreateKitAndCopyToTextureArray_d__52 : Il2CppObjectBase
        {
            private int _state;

            public MatchCharacterFactory __4__this { get; set; } = null!;
            public MatchCharacterSetup characterSetup { get; set; } = null!;
            public int kitTextureIndex { get; set; }
            public KitNumberRender? _kitNumberRender_5__2 { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (_state++ == 0)
                {
                    _kitNumberRender_5__2 = new KitNumberRender();
                    __4__this.BuildKit(characterSetup, kitTextureIndex, _kitNumberRender_5__2, __4__this.m_kitTextureArray);
                }
                return false;
            }
        }

        public sealed class _CreateKits_d__51 : Il2CppObjectBase
        {
            private int _state;

            public MatchCharacterFactory __4__this { get; set; } = null!;
            public Il2CppReferenceArray<PreparedCharacter> characters { get; set; } = null!;
            public Texture2DArray? _kitArray_5__2 { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool MoveNext()
            {
                if (_state++ == 0)
                {
                    _kitArray_5__2 = __4__this.m_kitTextureArray;
                    for (var i = 0; i < characters.Length; i++)
                    {
                        __4__this.BuildKit(characters[i].Setup, characters[i].KitTextureIndex, new KitNumberRender(), _kitArray_5__2);
                    }
                }
                return false;
            }
        }
    }
}
