/*
 * Checks how FontIndex turns a graphics folder's config.xml records into font sheets for teams,
 * kits, competitions and any team, the order in which Find prefers them, and which records it
 * refuses, with the reasons it logs.
 */
using Xunit;

namespace KitFonts.Tests;

public class FontIndexTests
{
    [Fact]
    public void FindsATeamsSheetsInTheirOrder()
    {
        var graphics = Host.Folder();
        var kit = Host.Sheet(Path.Combine(graphics, "kit.png"), "0123456789");
        var team = Host.Sheet(Path.Combine(graphics, "team.png"), "0123456789");
        var competition = Host.Sheet(Path.Combine(graphics, "competition.png"), "0123456789");
        var any = Host.Sheet(Path.Combine(graphics, "any.png"), "0123456789");
        // The kit record's from lacks .png and the team record's to lacks the leading graphics/,
        // yet both map, to kit.png and to team 42's place.
        Host.Config(graphics, ("kit", "graphics/pictures/team/42/kit_fonts/home/numbers"), ("team.png", "pictures/team/42/kit_fonts/numbers"),
            ("competition.png", "graphics/pictures/comp/7/kit_fonts/numbers"), ("any.png", "graphics/pictures/kit_fonts/numbers"));
        Host.Load(graphics, "[General]\nTeamFontsFirst = true");

        // Team 42's home kit, asked as HOME, has its own sheet; its away kit falls back to the
        // team's; with teamFirst false the competition beats even the kit's sheet; team 43 has
        // only the competition's; competition 8 falls to the sheet for any team; and nothing maps
        // letters.
        Assert.Equal(kit, FontIndex.Find(42, "HOME", 7, FontIndex.Numbers, teamFirst: true));
        Assert.Equal(team, FontIndex.Find(42, "away", 7, FontIndex.Numbers, teamFirst: true));
        Assert.Equal(competition, FontIndex.Find(42, "home", 7, FontIndex.Numbers, teamFirst: false));
        Assert.Equal(competition, FontIndex.Find(43, "home", 7, FontIndex.Numbers, teamFirst: true));
        Assert.Equal(any, FontIndex.Find(43, "home", 8, FontIndex.Numbers, teamFirst: false));
        Assert.Null(FontIndex.Find(42, "home", 7, FontIndex.Letters, teamFirst: true));

        // the match asks with the plugin's TeamFontsFirst
        Host.Kit(Host.Match(), Host.Player(0, "SMITH", 10), 0);
        // Only with TeamFontsFirst on does the kit's sheet win over competition 7's, so this line
        // shows the setting reached the match.
        Assert.Contains($"team 42 in its home kit (competition 7): numbers from {kit}", Host.Log);
    }

    [Fact]
    public void MapsOnlySheetsInTheirPlaces()
    {
        var graphics = Host.Folder();
        File.WriteAllText(Path.Combine(graphics, "sheet.png"), "");
        // Home and away folders are refused under a competition and under the sheet for any team,
        // while a team's place takes them.
        Host.Config(graphics, ("sheet.png", "graphics/pictures/comp/7/kit_fonts/home/numbers"), ("sheet.png", "graphics/pictures/kit_fonts/away/letters"),
            ("gone.png", "graphics/pictures/team/1/kit_fonts/numbers"), ("sheet.png", "graphics/pictures/team/2/kit_fonts/numbers"));
        File.AppendAllText(Path.Combine(graphics, "config.xml"), "<!-- <record from=\"sheet.png\" to=\"graphics/pictures/team/3/kit_fonts/numbers\"/> -->");
        // A record in a sub-folder that reaches up with ../ to the sheet maps nothing.
        Host.Config(Path.Combine(graphics, "backup"), ("../sheet.png", "graphics/pictures/team/4/kit_fonts/numbers"));
        Host.Config(Path.Combine(graphics, "other"), ("sheet.png", "graphics/pictures/team/2/kit_fonts/numbers"));
        File.Copy(Path.Combine(graphics, "sheet.png"), Path.Combine(graphics, "other", "sheet.png"));

        var log = Host.Load(graphics);

        Assert.Contains("maps \"sheet.png\" to graphics/pictures/comp/7/kit_fonts/home/numbers, which isn't a place for a font sheet", log);
        Assert.Contains("maps \"sheet.png\" to graphics/pictures/kit_fonts/away/letters, which isn't a place for a font sheet", log);
        Assert.Contains("maps \"gone.png\" to graphics/pictures/team/1/kit_fonts/numbers, but there's no such PNG next to it", log);
        Assert.Contains("two font sheets for team/2/numbers", log);
        // Of all the records only team 2's is left, counted once.
        Assert.Equal(1, FontIndex.Count);
        Assert.Null(FontIndex.Find(3, "home", 0, FontIndex.Numbers, false));
        Assert.Null(FontIndex.Find(4, "home", 0, FontIndex.Numbers, false));
    }
}
