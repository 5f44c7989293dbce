// The host's part, for trying the plugin: BepInEx's loader, then the game building one match's kits.
// Arguments: the game folder; the competition id; the home and the away team id, each optionally with its kit
// (42:away); then players as side:name:number, side 0 home and 1 away.
using BepInEx;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.KitCreator;
using FM.Match;
using KitFonts;
using SI.Match;
using UnityEngine;

Paths.GameRootPath = args[0];
new Plugin().Load();

var factory = new MatchCharacterFactory { m_competitionId = int.Parse(args[1]), m_matchId = 1 };
factory.m_environmentSetup.homeTeamKit = Team(args[2]);
factory.m_environmentSetup.awayTeamKit = Team(args[3]);
for (var slot = 0; slot < args.Length - 4; slot++)
{
    var player = args[slot + 4].Split(':');
    var setup = new MatchCharacterSetup { teamID = int.Parse(player[0]), shirtName = player[1], shirtNumber = int.Parse(player[2]) };
    setup.kitSetup.shirtNumberColor = new Color(1, 1, 1);
    var kit = factory.CreateKitAndCopyToTextureArray(setup, slot);
    while (kit.MoveNext())
    {
    }
    Console.WriteLine($"{args[slot + 4]}: {KitMaterials.NumberPictures[slot].name}");
}

// the game keeps running, and so does the plugin's update check
Console.WriteLine("Enter quits");
Console.ReadLine();

static TeamKitSetup Team(string team)
{
    var parts = team.Split(':');
    return new TeamKitSetup { teamID = int.Parse(parts[0]), kitType = parts.Length > 1 ? Array.IndexOf(["home", "away", "third"], parts[1]) : 0 };
}
