/*
 * Checks the apparel rules in MendingPotUtility on hand-built colonists, then that the mod
 * folder's defs, translation keys and settings window fit together. The settings test swaps the
 * config folder and resets the static settings afterwards, since other tests depend on the default
 * rates of 5.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LANDALIO.MendingPot;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

public class RuleTests
{
    [Fact]
    public void MostDamagedIsStrictlyBelowTheThresholdSkipsZeroHpAndKeepsTheFirstOfTies()
    {
        // 0/50 is skipped, 50/100 is not strictly below 0.5, and 20/80 and 10/40 tie at 0.25, so
        // the first, index 2, wins; at 0.25 nothing qualifies.
        Pawn pawn = Host.Colonist(0, 50, 50, 100, 20, 80, 10, 40);
        Assert.True(MendingPotUtility.TryFindMostDamagedApparel(pawn, 0.5f, out Apparel worst));
        Assert.Same(pawn.apparel.WornApparel[2], worst);
        Assert.False(MendingPotUtility.TryFindMostDamagedApparel(pawn, 0.25f, out _));
        Assert.False(MendingPotUtility.HasTatteredApparel(Host.Colonist(50, 100, 0, 10)));
    }

    [Fact]
    public void RepairStepsRoundUp()
    {
        Assert.Equal(3, MendingPotUtility.CalculateRepairSteps(Host.Colonist(88, 100)));
        // 5 + 5 missing points give exactly 2 steps; the 0 of 10 item adds nothing, or the answer
        // would be 4.
        Assert.Equal(2, MendingPotUtility.CalculateRepairSteps(Host.Colonist(95, 100, 15, 20, 0, 10)));
    }

    [Fact]
    public void RepairPointsGoOneAtATimeToWhicheverItemIsThenWorst()
    {
        Pawn pawn = Host.Colonist(4, 10, 45, 100);
        // Each point goes to the worst ratio at that moment: 4/10 becomes 5/10, after which 45/100
        // is worst and takes two; the 100-point call returns only the 58 points still missing (5 +
        // 53).
        Assert.Equal(3, MendingPotUtility.RepairWornApparelWithRepairPoints(pawn, 3));
        Assert.Equal((5, 47), (Host.Hp(pawn, 0), Host.Hp(pawn, 1)));
        Assert.Equal(58, MendingPotUtility.RepairWornApparelWithRepairPoints(pawn, 100));
    }

    [Fact]
    public void ModFolderDefsJoinAndEveryKeyTranslates()
    {
        Building_MendingPot pot = Host.Pot();
        Assert.NotNull(pot.GetComp<CompPowerTrader>());
        Assert.NotNull(pot.GetComp<CompRefuelable>());
        Assert.Equal(typeof(JobDriver_UseMendingPot), DefDatabase<JobDef>.GetNamed("LANDALIO_MP_UseMendingPot").driverClass);
        Assert.IsType<WorkGiver_UseMendingPot>(DefDatabase<WorkGiverDef>.GetNamed("LANDALIO_MP_UseMendingPot").Worker);

        var argCounts = new Dictionary<string, int>
        {
            ["LANDALIO_MP_Inspect"] = 4, ["LANDALIO_MP_InspectOccupied"] = 2, ["LANDALIO_MP_NoStoredPlasteel"] = 2,
            ["LANDALIO_MP_SettingRepairPointsPerPlasteel"] = 1, ["LANDALIO_MP_SettingRepairPointsPerCycle"] = 1,
        };
        // Scans top-level src files for literal keys followed by .Translate; each must have a
        // translation that fills numbered placeholders for the listed argument counts, with none
        // for unlisted keys.
        List<string> keys = Directory.GetFiles(Path.Combine(Host.Root, "src"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(LANDALIO_MP_\\w+)\"\\.Translate").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        Assert.Equal(14, keys.Count);
        foreach (string key in keys)
        {
            object[] args = Enumerable.Range(0, argCounts.GetValueOrDefault(key)).Select(i => (object)$"<{i}>").ToArray();
            string text = key.Translate(args);
            Assert.DoesNotContain("LANDALIO", text);
            Assert.DoesNotContain("{", text);
            Assert.All(args, a => Assert.Contains((string)a, text));
        }
    }

    [Fact]
    public void SettingsWindowWritesTheFileRatesFollowAndOutOfRangeValuesLoadClamped()
    {
        GenFilePaths.ConfigFolderPath = Directory.CreateTempSubdirectory().FullName;
        var mod = new MendingPotMod(Host.Mod.Content);
        try
        {
            Assert.Equal("Mending Pot", mod.SettingsCategory());
            // Queues the values the two sliders return; the labels above them still show the old
            // value 5.
            Listing_Standard.GivenSliderValues.AddRange(new[] { 8f, 12f });
            mod.DoSettingsWindowContents(default);
            Assert.Equal(new[]
            {
                "Repair points per plasteel: 5", "[slider 1-20: 8]", "Hit points that one unit of plasteel pays for.",
                "Repair points per cycle: 5", "[slider 1-50: 12]", "Most hit points mended in one repair interval.",
            }, Listing_Standard.Shown);
            Assert.Equal((8, 12), (MendingPotUtility.RepairPointsPerPlasteel, MendingPotUtility.RepairPointsPerCycle));

            string file = Directory.GetFiles(GenFilePaths.ConfigFolderPath).Single();
            string text = File.ReadAllText(file);
            Assert.Contains("<repairPointsPerCycle>12<", text);
            // Rewrites both saved values out of range; constructing the mod reloads the file, and
            // they clamp to the slider bounds 20 and 1.
            File.WriteAllText(file, text.Replace(">8<", ">99<").Replace(">12<", ">0<"));
            new MendingPotMod(Host.Mod.Content);
            Assert.Equal((20, 1), (MendingPotMod.Settings.repairPointsPerPlasteel, MendingPotMod.Settings.repairPointsPerCycle));
        }
        finally
        {
            // Restores the default settings so later tests see the default rates.
            MendingPotMod.Settings = new MendingPotSettings();
        }
    }
}
