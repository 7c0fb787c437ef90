// Loads the repository's own mod folder once, as example/ does, and makes pots and colonists on a new map.
using System;
using System.IO;
using LANDALIO.MendingPot;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Static initializers run in textual order, so Root is set before Load reads it.
    /// </summary>
    public static readonly Mod Mod = Load();

    /// <summary>
    /// Climbs from the test binary folder to the first directory that holds About/About.xml.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir));

    static Mod Load()
    {
        // Points the config folder at a fresh temporary directory before loading, so mod settings
        // start from an empty folder.
        GenFilePaths.ConfigFolderPath = Directory.CreateTempSubdirectory().FullName;
        return LoadedModManager.LoadMod(Root);
    }

    public static Building_MendingPot Pot(bool power = true, float plasteel = 10f)
    {
        // Reading Mod forces the static initializer, so the defs exist before the lookup below.
        _ = Mod;
        // Each call replaces the current map, so colonists made afterwards spawn on it at (2,0,2),
        // apart from the pot at (5,0,5).
        Find.CurrentMap = new Map();
        var pot = (Building_MendingPot)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("LANDALIO_MP_MendingPot")), new IntVec3(5, 0, 5), Find.CurrentMap);
        pot.GetComp<CompPowerTrader>().PowerOn = power;
        pot.GetComp<CompRefuelable>().Refuel(plasteel);
        return pot;
    }

    /// <summary>A colonist wearing one item per (hit points, max) pair, spawned when a map exists.</summary>
    public static Pawn Colonist(params int[] hitPoints)
    {
        var pawn = new Pawn { label = "Ann" };
        // Reads the arguments in pairs: Colonist(88, 100) wears one item, item0, at 88 of 100, and
        // Colonist() wears nothing.
        for (int i = 0; i < hitPoints.Length; i += 2)
            pawn.apparel.WornApparel.Add(new Apparel { label = "item" + i / 2, HitPoints = hitPoints[i], MaxHitPoints = hitPoints[i + 1] });
        if (Find.CurrentMap != null) GenSpawn.Spawn(pawn, new IntVec3(2, 0, 2), Find.CurrentMap);
        return pawn;
    }

    public static void Ticks(int count)
    {
        for (int i = 0; i < count; i++) Find.TickManager.DoSingleTick();
    }

    public static int Hp(Pawn pawn, int item = 0) => pawn.apparel.WornApparel[item].HitPoints;
}
