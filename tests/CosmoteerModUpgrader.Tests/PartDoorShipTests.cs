/*
 * Each test copies the Parts mod into a new temp folder through Upgrader, runs the whole upgrade
 * on that copy, and checks one file in the folder with "_upgraded" appended. The tests share no
 * files, so each one upgrades the whole mod again for the file it checks.
 */
using System;
using System.IO;
using Halfling.ObjectText;
using Xunit;

namespace CosmoteerModUpgrader.Tests
{
    /// <summary>Upgrades the Parts mod and compares a file it wrote with the one expected, which must read back too.</summary>
    public class PartDoorShipTests
    {
        static void AssertUpgraded(String file)
        {
            // A new copy for every call keeps one test's output out of another's. The tests expect
            // the result beside the copy, under its name with "_upgraded" added.
            String folder = Upgrader.CopyMod("Parts");
            Upgrader.Run(folder);
            String written = Path.Combine(folder + "_upgraded", file);

            Assert.Equal(File.ReadAllText(Upgrader.Data(Path.Combine("Expected/Parts", file))), File.ReadAllText(written));
            // OTFile parses the written file, and the root's defining text joins its gaps and
            // nodes back together. So this passes only if the parser takes in every character;
            // text it cannot read throws a FormatException instead.
            Assert.Equal(File.ReadAllText(written), new OTFile(written).GetDefiningText());
        }

        [Fact]
        public void Parts_GetTheirIDsAndTheToggleAndOperationalUpgrades()
        {
            AssertUpgraded("parts/toggles.txt");
        }

        [Fact]
        public void Parts_GetTheCrewAndSupplyUpgradesOnceWhenListedTwice()
        {
            AssertUpgraded("parts/crew.txt");
        }

        [Fact]
        public void Parts_GetTheIndicatorUpgradesAndReadTheirComponentsBases()
        {
            AssertUpgraded("parts/indicators.txt");
        }

        [Fact]
        public void Doors_GetTheirIDs()
        {
            AssertUpgraded("doors/door.txt");
        }

        [Fact]
        public void Ships_GetTheirIDsAndTheirOwnPartsUpgraded()
        {
            AssertUpgraded("ships/ship.txt");
        }
    }
}
