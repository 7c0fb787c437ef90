/*
 * Offers automatic mending. Candidates are colonist mending pots with auto use switched on, and a
 * pawn is skipped unless some worn apparel is below the tattered threshold. Both HasJobOnThing and
 * JobOnThing run CanUsePot in tattered mode. The job that results still uses the step count for
 * all damaged apparel, so mending continues past the tattered threshold.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace LANDALIO.MendingPot
{
    public class WorkGiver_UseMendingPot : WorkGiver_Scanner
    {
        /// <summary>
        /// The def is looked up by name on each access.
        /// </summary>
        private static JobDef UseJobDef => DefDatabase<JobDef>.GetNamed("LANDALIO_MP_UseMendingPot");

        public override PathEndMode PathEndMode => PathEndMode.OnCell;

        public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
        {
            List<Building> buildings = pawn.Map?.listerBuildings?.allBuildingsColonist;
            if (buildings == null) yield break;

            for (int i = 0; i < buildings.Count; i++)
            {
                var pot = buildings[i] as Building_MendingPot;
                if (pot != null && pot.autoUseOnTattered)
                    yield return pot;
            }
        }

        public override bool ShouldSkip(Pawn pawn, bool forced = false)
        {
            // Pawns with no map or no tattered apparel skip the scan of pots entirely.
            return pawn?.Map == null || !MendingPotUtility.HasTatteredApparel(pawn);
        }

        public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            var pot = t as Building_MendingPot;
            return pot != null && pot.autoUseOnTattered && MendingPotUtility.CanUsePot(pawn, pot, true, out _);
        }

        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            var pot = t as Building_MendingPot;
            if (pot == null || !MendingPotUtility.CanUsePot(pawn, pot, true, out _)) return null;

            Job job = JobMaker.MakeJob(UseJobDef, pot);
            // The count covers every damaged item, not only the tattered ones.
            job.count = MendingPotUtility.CalculateRepairSteps(pawn);
            return job;
        }
    }
}
