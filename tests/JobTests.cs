/*
 * Drives the mending pot through ticks of the game loop. The float menu and work giver hand out
 * the use job, the driver brings the pawn in, and each repair interval buys plasteel as needed,
 * mends apparel and finally ejects the pawn. Each test builds a fresh pot and map through Host and
 * asserts on hit points, fuel, position and occupant after counted ticks. Recorded draw calls,
 * flecks and the def database are shared static state, so tests clear or restore them.
 */
using System.IO;
using System.Linq;
using LANDALIO.MendingPot;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Expected option label: the translated use text, with ": reason" appended when a disabled
    /// option is expected.
    /// </summary>
    static string Use(string reason = null) => "LANDALIO_MP_UseFloatMenu".Translate() + (reason == null ? "" : ": " + reason);
    static float Fuel(Thing pot) => pot.GetComp<CompRefuelable>().Fuel;
    static void Power(Thing pot, bool on) => pot.GetComp<CompPowerTrader>().PowerOn = on;

    /// <summary>
    /// Builds the job directly, bypassing the float menu and work giver, so the driver can be given
    /// any step count, including 0.
    /// </summary>
    static Job UseJob(Thing pot, int count)
    {
        Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("LANDALIO_MP_UseMendingPot"), pot);
        job.count = count;
        return job;
    }

    [Fact]
    public void FloatMenuOrderUndraftsAndGivesTheJobWithItsSteps()
    {
        Building_MendingPot pot = Host.Pot();
        Pawn pawn = Host.Colonist(88, 100);
        pawn.drafter.Drafted = true;
        FloatMenuOption option = pot.GetFloatMenuOptions(pawn).Single();
        Assert.Equal(Use(), option.Label);
        option.action();
        Assert.False(pawn.Drafted);
        Assert.IsType<JobDriver_UseMendingPot>(pawn.jobs.curDriver);
        // 88 of 100 leaves 12 points missing, and at 5 points per cycle that rounds up to 3 steps.
        Assert.Equal(3, pawn.jobs.curDriver.job.count);
    }

    [Fact]
    public void DisabledOptionGivesTheFirstFailingReason()
    {
        Building_MendingPot pot = Host.Pot(plasteel: 0f);
        Pawn occupant = Host.Colonist(50, 100), reserver = Host.Colonist(), pawn = Host.Colonist(100, 100);
        // Starting a cycle directly succeeds on a pot with no plasteel, so the occupied check can
        // be reached.
        Assert.True(pot.TryStartMendingCycle(occupant, 10));
        reserver.Reserve(pot, null, 1, -1, null, false);
        Power(pot, false);
        // The disabled option is the one without an action; each line below clears one condition,
        // so the label shows the next check in order: power, occupant, reservation, damaged
        // apparel, plasteel.
        string Reason() => pot.GetFloatMenuOptions(pawn).Single(o => o.action == null).Label;

        Assert.Equal(Use("LANDALIO_MP_FloatMenuCannotUse".Translate()), Reason());
        Power(pot, true);
        Assert.Equal(Use("LANDALIO_MP_Occupied".Translate()), Reason());
        pot.EjectContents();
        Assert.Equal(Use("Reserved"), Reason());
        reserver.ReleaseReservations();
        Assert.Equal(Use("LANDALIO_MP_NoDamagedApparel".Translate()), Reason());
        pawn.apparel.WornApparel[0].HitPoints = 99;
        Assert.Equal(Use("LANDALIO_MP_NoStoredPlasteel".Translate(1, 0)), Reason());
        pot.GetComp<CompRefuelable>().Refuel(1f);
        Assert.Equal(Use(), pot.GetFloatMenuOptions(pawn).Single().Label);
    }

    [Fact]
    public void WorkGiverOffersAutoUsePotsToPawnsWithTatteredApparel()
    {
        Building_MendingPot pot = Host.Pot();
        WorkGiver_Scanner giver = DefDatabase<WorkGiverDef>.GetNamed("LANDALIO_MP_UseMendingPot").Worker;
        Pawn tattered = Host.Colonist(40, 100), worn = Host.Colonist(60, 100);
        // 40 of 100 counts as tattered and 60 of 100 does not; the 60 missing points then give 12
        // steps at 5 per cycle.
        Assert.True(giver.ShouldSkip(worn));
        Assert.False(giver.ShouldSkip(tattered));
        Assert.Same(pot, giver.PotentialWorkThingsGlobal(tattered).Single());
        Assert.True(giver.HasJobOnThing(tattered, pot));
        Job job = giver.JobOnThing(tattered, pot);
        Assert.Equal(("LANDALIO_MP_UseMendingPot", 12), (job.def.defName, job.count));

        pot.autoUseOnTattered = false;
        Assert.Empty(giver.PotentialWorkThingsGlobal(tattered));
        Assert.False(giver.HasJobOnThing(tattered, pot));
    }

    [Fact]
    public void JobDriverTakesThePawnInAndFailsWhenThePotIsLostFirst()
    {
        Building_MendingPot pot = Host.Pot();
        Pawn pawn = Host.Colonist(88, 100), other = Host.Colonist(40, 100);
        Assert.True(pawn.jobs.StartJob(UseJob(pot, 3)));
        // The first job reserves the pot, so a second pawn cannot start the same job.
        Assert.False(other.jobs.StartJob(UseJob(pot, 12)));
        Host.Ticks(1);
        Assert.Equal(pot.InteractionCell, pawn.Position);
        // One tick reaches the interaction cell and the next enters the pot; entering ends the job
        // as Succeeded and frees the reservation.
        Host.Ticks(1);
        Assert.Same(pawn, pot.Occupant);
        Assert.Equal(JobCondition.Succeeded, pawn.jobs.lastJobEndCondition);
        Assert.True(other.CanReserve(pot));

        pot = Host.Pot();
        pawn = Host.Colonist(88, 100);
        pawn.jobs.StartJob(UseJob(pot, 3));
        // Power lost before the first tick makes the job incompletable while the pawn is still at
        // its spawn cell.
        Power(pot, false);
        Host.Ticks(1);
        Assert.Equal((JobCondition.Incompletable, new IntVec3(2, 0, 2)), (pawn.jobs.lastJobEndCondition, pawn.Position));

        Power(pot, true);
        // A zero-step job still reaches the pot, but entering fails and leaves the pot empty.
        pawn.jobs.StartJob(UseJob(pot, 0));
        Host.Ticks(2);
        Assert.Equal((JobCondition.Incompletable, pot.InteractionCell), (pawn.jobs.lastJobEndCondition, pawn.Position));
        Assert.Null(pot.Occupant);
    }

    [Fact]
    public void CycleMendsEachIntervalKeepsUnspentPointsAndEjectsWhenAllIsMended()
    {
        Building_MendingPot pot = Host.Pot();
        Pawn pawn = Host.Colonist(88, 100);
        Assert.True(pot.TryStartMendingCycle(pawn, 3));
        // Nothing mends before tick 120. Interval one buys a unit (fuel 9) and mends 88 to 93;
        // interval two buys one (fuel 8) and mends to 98; interval three buys one (fuel 7), spends
        // 2, stores 3 and ejects the pawn.
        Host.Ticks(119);
        Assert.Equal(88, Host.Hp(pawn));
        Host.Ticks(1);
        Assert.Equal((93, 9f), (Host.Hp(pawn), Fuel(pot)));
        Host.Ticks(240);
        Assert.Equal((100, 7f), (Host.Hp(pawn), Fuel(pot)));
        Assert.Equal((pot.InteractionCell, null), (pawn.Position, pot.Occupant));
        Assert.Equal("LANDALIO_MP_Inspect".Translate("5", "5", "3", "50%"), pot.GetInspectString());
    }

    [Fact]
    public void CycleBuysWholePlasteelUnitsOnlyAndEjectsWhenFuelCannotCoverACycle()
    {
        Building_MendingPot pot = Host.Pot(plasteel: 1.5f);
        Pawn pawn = Host.Colonist(80, 100);
        pot.TryStartMendingCycle(pawn, 4);
        Host.Ticks(120);
        // Of 1.5 fuel only one whole unit is bought, mending 80 to 85 and leaving 0.5; the next
        // interval cannot buy a unit, so the pawn is ejected unmended.
        Assert.Equal((85, 0.5f), (Host.Hp(pawn), Fuel(pot)));
        Host.Ticks(120);
        Assert.Equal((85, 0.5f, pot.InteractionCell), (Host.Hp(pawn), Fuel(pot), pawn.Position));
    }

    [Fact]
    public void CyclePausesWithoutPowerAndEjectsWhenTheStepsRunOut()
    {
        Building_MendingPot pot = Host.Pot();
        Pawn pawn = Host.Colonist(80, 100);
        pot.TryStartMendingCycle(pawn, 1);
        Power(pot, false);
        // Without power nothing mends and the pawn stays inside; once powered, one interval uses
        // the single step and ejects the pawn though 15 points are still missing.
        Host.Ticks(500);
        Assert.Equal((80, pawn), (Host.Hp(pawn), pot.Occupant));
        Power(pot, true);
        Host.Ticks(120);
        Assert.Equal((85, pot.InteractionCell), (Host.Hp(pawn), pawn.Position));
    }

    [Fact]
    public void InspectStringShowsTheRatesAndTheOccupantWithItsSteps()
    {
        Building_MendingPot pot = Host.Pot();
        string rates = "LANDALIO_MP_Inspect".Translate("5", "5", "0", "50%");
        Assert.Equal(rates, pot.GetInspectString());
        pot.TryStartMendingCycle(Host.Colonist(80, 100), 4);
        Assert.Equal(rates + "\n" + "LANDALIO_MP_InspectOccupied".Translate("Ann", 4), pot.GetInspectString());
    }

    [Fact]
    public void GizmoFlipsAutoUse()
    {
        Building_MendingPot pot = Host.Pot();
        Command_Toggle toggle = pot.GetGizmos().OfType<Command_Toggle>().Single();
        Assert.True(toggle.isActive());
        toggle.toggleAction();
        Assert.False(pot.autoUseOnTattered);
        Assert.False(toggle.isActive());
    }

    [Fact]
    public void SaveAndLoadKeepTheFlagCountersAndStoredPoints()
    {
        Building_MendingPot pot = Host.Pot();
        // The first cycle buys one unit for 2 missing points and keeps 3; the second is saved 50
        // ticks in, before its first interval.
        pot.TryStartMendingCycle(Host.Colonist(98, 100), 1);
        Host.Ticks(120);
        pot.TryStartMendingCycle(Host.Colonist(80, 100), 4);
        Host.Ticks(50);
        pot.autoUseOnTattered = false;
        string file = Path.GetTempFileName(), again = Path.GetTempFileName();
        Scribe.SaveToFile(pot, file);
        string saved = File.ReadAllText(file);
        Assert.Contains("<repairTickCounter>50<", saved);
        Assert.Contains("<repairStepsRemaining>4<", saved);
        Assert.Contains("<repairPointsStored>3<", saved);

        Building_MendingPot loaded = Host.Pot();
        Scribe.LoadFromFile(loaded, file);
        Scribe.SaveToFile(loaded, again);
        // Loading into a fresh pot and saving again must give identical text, so every saved field
        // round-trips.
        Assert.Equal(saved, File.ReadAllText(again));
        Assert.False(loaded.autoUseOnTattered);

        // With the element removed, loading restores the default of true, overwriting the false
        // from the earlier load.
        File.WriteAllText(file, saved.Replace("<autoUseOnTattered>False</autoUseOnTattered>", ""));
        Scribe.LoadFromFile(loaded, file);
        Assert.True(loaded.autoUseOnTattered);
    }

    [Fact]
    public void DrawingShowsPotBackgroundAndOccupantWhileFlecksOrTheEffecterRun()
    {
        Building_MendingPot pot = Host.Pot();
        pot.TryStartMendingCycle(Host.Colonist(50, 100), 10);
        // Drawn and Thrown collect every call, so clearing them first keeps only this test's
        // entries.
        Graphics.Drawn.Clear();
        pot.DrawNowAt(pot.DrawPos);
        Assert.Collection(Graphics.Drawn,
            d => Assert.StartsWith("plane10 LANDALIO/MendingPot ", d),
            d => Assert.StartsWith("plane10 SolidColor ", d),
            d => Assert.StartsWith("pawn Ann ", d));
        FleckMaker.Thrown.Clear();
        Host.Ticks(120);
        Assert.Contains(FleckMaker.Thrown, f => f.StartsWith("LightningGlow"));
        Assert.Contains(FleckMaker.Thrown, f => f.StartsWith("MicroSparks"));

        // Once an effecter def with this name exists, the pot runs it in place of flecks, ticking
        // it each tick and ending it on eject.
        var operating = new EffecterDef { defName = "BiosculpterPod_Operating" };
        DefDatabase<EffecterDef>.AllDefsListForReading.Add(operating);
        try
        {
            FleckMaker.Thrown.Clear();
            Host.Ticks(10);
            Assert.Empty(FleckMaker.Thrown);
            Assert.Equal((operating, 10), (Effecter.Active.Single().def, Effecter.Active.Single().ticks));
            pot.EjectContents();
            Assert.Empty(Effecter.Active);
        }
        finally
        {
            // The def database is shared across tests, so the added def is removed even when an
            // assertion fails.
            DefDatabase<EffecterDef>.AllDefsListForReading.Remove(operating);
        }
    }
}
