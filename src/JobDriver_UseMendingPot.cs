/*
 * Walks the pawn onto the pot's interaction cell and then, in one instant step, asks the pot to
 * take it in for job.count repair steps. The pot stays reserved for the whole job. The job fails
 * if the pot is destroyed, forbidden, unpowered or already occupied.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace LANDALIO.MendingPot
{
    public class JobDriver_UseMendingPot : JobDriver
    {
        private const TargetIndex PotInd = TargetIndex.A;

        private Building_MendingPot Pot
        {
            get { return job.GetTarget(PotInd).Thing as Building_MendingPot; }
        }

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return this.pawn.Reserve(Pot, this.job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedNullOrForbidden(PotInd);
            // This condition is checked throughout the job, so another pawn entering first ends
            // it.
            this.FailOn(() => !(Pot != null && Pot.IsUsableNow) || Pot.HasOccupant);

            yield return Toils_Goto.GotoCell(Pot.UserCell, PathEndMode.OnCell);

            Toil enter = new Toil();
            enter.initAction = delegate
            {
                // A refused start, such as a power loss at the last moment, ends the job as
                // incompletable.
                if (!Pot.TryStartMendingCycle(pawn, job.count))
                {
                    this.EndJobWith(JobCondition.Incompletable);
                }
            };
            enter.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return enter;
        }
    }
}
