/*
 * Holds the shared rules for the pot. They decide which worn apparel counts as damaged or
 * tattered, how many repair steps a pawn needs, how plasteel fuel is read and spent, how repair
 * points become hit points, and whether a pawn may use a given pot. Building_MendingPot, the
 * manual order and WorkGiver_UseMendingPot all call these rules, so the manual and automatic paths
 * use the same checks. The only difference is the requireTattered flag. The rate properties read
 * the mod settings, so a settings change applies on the next call.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using UnityEngine;
using RimWorld;

namespace LANDALIO.MendingPot
{
    public static class MendingPotUtility
    {
        public static bool DebugLogging = false;
        public const float TatteredThreshold = 0.5f;
        public const int DefaultRepairPointsPerPlasteel = 5;
        public const int DefaultRepairPointsPerCycle = 5;
        public const int RepairIntervalTicks = 120;
        /// <summary>
        /// Clamped again here and falling back to the defaults until the settings load, so every
        /// result stays at least 1.
        /// </summary>
        public static int RepairPointsPerPlasteel =>
            MendingPotMod.Settings == null ? DefaultRepairPointsPerPlasteel : Mathf.Clamp(MendingPotMod.Settings.repairPointsPerPlasteel, 1, 20);
        public static int RepairPointsPerCycle =>
            MendingPotMod.Settings == null ? DefaultRepairPointsPerCycle : Mathf.Clamp(MendingPotMod.Settings.repairPointsPerCycle, 1, 50);

        public static void DebugLog(string message)
        {
            if (DebugLogging)
                Log.Message("[LANDALIO MendingPot] " + message);
        }

        public static bool HasAnyDamagedApparel(Pawn pawn)
        {
            return TryFindMostDamagedApparel(pawn, 1f, out _);
        }

        public static bool HasTatteredApparel(Pawn pawn)
        {
            return TryFindMostDamagedApparel(pawn, TatteredThreshold, out _);
        }

        /// <summary>
        /// Returns the item with the lowest hit-point fraction that is strictly below the
        /// threshold. Null, destroyed, zero-max and zero-HP items are skipped, and the first of
        /// tied items is kept. Example: 30/100 (0.30) and 20/80 (0.25) picks the second.
        /// </summary>
        public static bool TryFindMostDamagedApparel(Pawn pawn, float belowHitPointPercent, out Apparel apparel)
        {
            apparel = null;
            if (pawn?.apparel?.WornApparel == null) return false;

            float worstPercent = float.MaxValue;
            List<Apparel> wornApparel = pawn.apparel.WornApparel;
            for (int i = 0; i < wornApparel.Count; i++)
            {
                Apparel candidate = wornApparel[i];
                if (candidate == null || candidate.Destroyed || candidate.MaxHitPoints <= 0 || candidate.HitPoints <= 0)
                    continue;

                float percent = candidate.HitPoints / (float)candidate.MaxHitPoints;
                // The separate check against 1f keeps undamaged items out even if the threshold is
                // above 1.
                if (percent >= belowHitPointPercent || percent >= 1f)
                    continue;

                if (percent < worstPercent)
                {
                    worstPercent = percent;
                    apparel = candidate;
                }
            }

            return apparel != null;
        }

        /// <summary>
        /// This is also true for a pawn with no apparel tracker, or when only zero-HP items are
        /// damaged.
        /// </summary>
        public static bool AllApparelFullyMended(Pawn pawn)
        {
            return !HasAnyDamagedApparel(pawn);
        }

        /// <summary>
        /// Sums the missing hit points and divides by the points per cycle, rounding up. Example:
        /// 12 missing at 5 per cycle gives 2.4, which rounds up to 3 steps.
        /// </summary>
        public static int CalculateRepairSteps(Pawn pawn)
        {
            if (pawn?.apparel?.WornApparel == null) return 0;

            int missing = 0;
            List<Apparel> wornApparel = pawn.apparel.WornApparel;
            for (int i = 0; i < wornApparel.Count; i++)
            {
                Apparel apparel = wornApparel[i];
                if (apparel == null || apparel.Destroyed || apparel.MaxHitPoints <= 0 || apparel.HitPoints <= 0)
                    continue;

                int hpMissing = apparel.MaxHitPoints - apparel.HitPoints;
                if (hpMissing <= 0) continue;

                missing += hpMissing;
            }

            return Mathf.CeilToInt(missing / (float)RepairPointsPerCycle);
        }

        public static int StoredPlasteel(Building_MendingPot pot)
        {
            var refuelable = pot?.GetComp<CompRefuelable>();
            // Fractional fuel is floored, so 0.6 units count as 0.
            return refuelable == null ? 0 : Mathf.FloorToInt(refuelable.Fuel);
        }

        public static bool TryConsumeStoredPlasteel(Building_MendingPot pot, int count)
        {
            var refuelable = pot?.GetComp<CompRefuelable>();
            // It never spends part of the amount. Fuel below the requested count leaves the tank
            // untouched.
            if (refuelable == null || count <= 0 || refuelable.Fuel < count) return false;
            refuelable.ConsumeFuel(count);
            return true;
        }

        /// <summary>
        /// Restores one hit point at a time, each time to whichever item is then the most damaged,
        /// until the points run out. Example: 5 points, a coat at 10/100 and a hat at 5/10 (0.1
        /// against 0.5) sends all 5 to the coat.
        /// </summary>
        public static int RepairWornApparelWithRepairPoints(Pawn pawn, int repairPoints)
        {
            if (pawn?.apparel?.WornApparel == null || repairPoints <= 0) return 0;

            int totalRepaired = 0;
            Apparel damaged;
            while (repairPoints > 0 && TryFindMostDamagedApparel(pawn, 1f, out damaged))
            {
                int oldHitPoints = damaged.HitPoints;
                damaged.HitPoints = System.Math.Min(damaged.MaxHitPoints, damaged.HitPoints + 1);
                int repaired = damaged.HitPoints - oldHitPoints;
                if (repaired <= 0) break;
                totalRepaired += repaired;
                repairPoints -= repaired;
            }

            return totalRepaired;
        }

        /// <summary>
        /// The checks run in a fixed order, and failReason carries the first failure found. A null
        /// pawn or pot, or a map mismatch, fails with no reason given. Only one stored unit is
        /// needed to pass, so a cycle can still end early once fuel runs dry.
        /// </summary>
        public static bool CanUsePot(Pawn pawn, Building_MendingPot pot, bool requireTattered, out string failReason)
        {
            failReason = null;
            if (pawn == null || pot == null || pawn.Map == null || pot.Map != pawn.Map) return false;
            if (!pot.Spawned || !pot.IsUsableNow)
            {
                failReason = "LANDALIO_MP_FloatMenuCannotUse".Translate();
                return false;
            }

            if (pot.HasOccupant)
            {
                failReason = "LANDALIO_MP_Occupied".Translate();
                return false;
            }

            if (!pawn.CanReserve(pot) || !pawn.CanReach(pot.UserCell, PathEndMode.OnCell, Danger.Deadly))
            {
                // A pot that cannot be reserved and a cell that cannot be reached both report the
                // "Reserved" text.
                failReason = "Reserved".Translate();
                return false;
            }

            bool hasTargetApparel = requireTattered ? HasTatteredApparel(pawn) : HasAnyDamagedApparel(pawn);
            if (!hasTargetApparel)
            {
                failReason = "LANDALIO_MP_NoDamagedApparel".Translate();
                return false;
            }

            int steps = CalculateRepairSteps(pawn);
            if (steps <= 0)
            {
                failReason = "LANDALIO_MP_NoDamagedApparel".Translate();
                return false;
            }

            int storedPlasteel = StoredPlasteel(pot);
            if (storedPlasteel <= 0)
            {
                failReason = "LANDALIO_MP_NoStoredPlasteel".Translate(1, storedPlasteel);
                return false;
            }

            return true;
        }
    }
}
