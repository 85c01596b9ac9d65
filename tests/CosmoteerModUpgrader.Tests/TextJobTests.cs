/*
 * Each test makes its mod in a temp folder through Upgrader and runs the upgrade with "tester" and
 * "mymod" typed in. It then checks either the text the run printed or files in the "_upgraded"
 * copy. The path and reference tests each upgrade their own copy of the Text mod and look for
 * single lines with Contains. The mod.txt tests compare the whole file, either with a literal or
 * with the copy under Expected/Text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CosmoteerModUpgrader.Tests
{
    public class TextJobTests
    {
        [Fact]
        public void Start_RefusesAFolderThatIsMissingOrHasNoModTxt()
        {
            // The parent holds only "Empty", so the last assert shows that a refused run creates
            // neither the missing folder nor an "_upgraded" copy beside either one.
            String parent = Directory.CreateTempSubdirectory().FullName;
            String empty = Directory.CreateDirectory(Path.Combine(parent, "Empty")).FullName;

            // Run returns everything printed, error output included, so the messages are matched
            // with Contains.
            Assert.Contains("That directory does not exist!", Upgrader.Run(Path.Combine(parent, "Missing")));
            Assert.Contains("That directory does not contain a mod.txt file.", Upgrader.Run(empty));
            Assert.Equal(new[] { empty }, Directory.GetFileSystemEntries(parent));
        }

        [Fact]
        public void Copy_ReplacesAnOlderCopyAndLeavesTheOriginalAsItWas()
        {
            String folder = Upgrader.CopyMod("Text");
            // An "_upgraded" folder holding a stray file already exists before the run. Its
            // absence afterwards shows that the old copy is replaced, not merged into.
            String stale = Path.Combine(Directory.CreateDirectory(folder + "_upgraded").FullName, "stale.txt");
            File.WriteAllText(stale, "");

            Upgrader.Run(folder);

            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(Path.Combine(folder + "_upgraded", "effects", "paths.txt")));
            // Every source file of the test mod is compared, by relative path, with the copy that
            // was upgraded. So the run must leave the input folder exactly as it was.
            foreach (String original in Directory.GetFiles(Upgrader.Data("Mods/Text"), "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllText(original), File.ReadAllText(Path.Combine(folder, Path.GetRelativePath(Upgrader.Data("Mods/Text"), original))));
        }

        [Fact]
        public void FilePaths_OfTheOldGameAreReplacedInEveryTxt()
        {
            String text = Upgrader.Upgraded("Text", "effects/paths.txt");

            Assert.Contains("File = \"./Data/ships/terran/cannon_large/cannon_large.txt\"", text);
            Assert.Contains("Batteries = \"./Data/ships/terran/reactor_small/batteries3.png\"", text);
            Assert.Contains("Mine = \"Ships/Terran/big_cannon/big_cannon.txt\"", text);
            // Particle files go where the /PARTICLES/ references are replaced to.
            Assert.Contains("Glow = \"./Data/shots/electro_bolt/particles/electro_bolt_shot_glow.txt\"", text);
            Assert.Contains("Clink = \"./Data/shots/pd_shot/particles/pd_shot_clink.png\"", text);
            Assert.Contains("LaserGlow = \"./Data/shots/laser_bolt/particles/laser_bolt_glow.txt\"", text);
            Assert.Contains("Reactor = \"./Data/ships/terran/reactor_small/particles/reactor_explode.txt\"", text);
            Assert.Contains("Debris = \"./Data/common_effects/particles/explosions/struct_explode_debris.txt\"", text);
        }

        [Fact]
        public void References_OfTheOldGameAreReplacedInEveryTxt()
        {
            String text = Upgrader.Upgraded("Text", "effects/paths.txt");

            Assert.Contains("Boom = &/COMMON_EFFECTS/BigExplosion", text);
            Assert.Contains("Crew = &/PRIORITIES/ControlRoom_Crew/First", text);
            Assert.Contains("NameKey = \"Parts/CannonLarge\"", text);
            Assert.Contains("IconNameKey = \"Parts/CannonLargeIcon\"", text);
        }

        [Fact]
        public void ModID_IsAddedAsTheFirstLineOrSetWhereThereIsOne()
        {
            // One mod.txt has no ID line and the other has one, so the two ways of setting the ID
            // are checked side by side.
            String added = Upgrader.NewMod("Name = \"Mine\"\n");
            String set = Upgrader.NewMod("Name = \"Mine\"\nID = old.id\n");

            Upgrader.Run(added);
            Upgrader.Run(set);

            // The added ID is expected quoted and on the first line. The set one keeps its place
            // after Name and stays bare, as a field's Value setter writes a word of letters,
            // digits, dots and dashes.
            Assert.Equal("ID = \"tester.mymod\"\nName = \"Mine\"\n", File.ReadAllText(added + "_upgraded/mod.txt"));
            Assert.Equal("Name = \"Mine\"\nID = tester.mymod\n", File.ReadAllText(set + "_upgraded/mod.txt"));
        }

        [Fact]
        public void ParticleOverrides_BecomeAnAddToRulesLaidOutLikeTheGamesFiles()
        {
            // The whole file is compared, so the spacing and line layout of the added rules must
            // match the expected copy character for character.
            Assert.Equal(File.ReadAllText(Upgrader.Data("Expected/Text/mod.txt")), Upgrader.Upgraded("Text", "mod.txt"));
        }
    }
}
