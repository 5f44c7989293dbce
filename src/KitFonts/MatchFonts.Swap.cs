using FM.Match;

using UnityEngine;

namespace KitFonts;

internal static partial class MatchFonts
{
    /// <summary>The kit each slot's picture in Pictures was made for.</summary>
    private static readonly Dictionary<int, SlotKit> Drawn = [];

    // a factory, or a match id, other than the last seen starts a new match
    private static void Started(MatchCharacterFactory factory)
    {
        var matchId = factory.m_matchId;
        if (factory.Pointer != _factory || matchId != _matchId)
        {
            NewMatch(factory, matchId);
        }
    }

    /// <summary>The picture the game gets instead of its own number picture for a kit slot: or null, to leave it the game's.</summary>
    private static Texture2D? Swap(Texture2DArray? renderTarget, MatchCharacterFactory? factory, int kitTextureIndex, Texture game)
    {
        try
        {
            // a kit noted for another factory, or by a batch for another texture array, isn't the one being applied
            if (!Building.TryGetValue(kitTextureIndex, out var kit)
                || factory != null && factory.Pointer != kit.Factory.Pointer
                || kit.Array() is { } array && array != renderTarget)
            {
                return null;
            }

            // the game may hand one number picture to more than one patched method: the same kit gets the picture already made
            if (Pictures.TryGetValue(kitTextureIndex, out var made) && ReferenceEquals(Drawn[kitTextureIndex], kit))
            {
                return made;
            }

            if (!FontIndex.Wait(IndexWait))
            {
                Log("index", $"the graphics folder wasn't read within {IndexWait.TotalSeconds:0} s: kits keep the game's fonts meanwhile");
                return null;
            }

            var picture = FontPicture(kit, game);
            if (picture == null)
            {
                return null;
            }
            // a new kit's picture takes the slot, and the one it replaces is shown nowhere any more
            if (made != null)
            {
                UnityEngine.Object.Destroy(made);
            }
            Pictures[kitTextureIndex] = picture;
            Drawn[kitTextureIndex] = kit;
            return picture;
        }
        catch (Exception ex)
        {
            // nothing reaches the game: it keeps its own picture
            Failed(ex);
            return null;
        }
    }
}
