// Stand-in of the game's API (Verse.AI): jobs, their drivers and toils, and the work giver base,
// only the members that src/, example/ and the tests call. No path-finding: a goto toil puts the
// pawn on its cell.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse.AI
{
    public enum PathEndMode { OnCell }
    public enum Danger { Deadly }
    public enum TargetIndex { A }
    public enum JobTag { Misc }
    public enum JobCondition { None, Succeeded, Incompletable, InterruptForced }
    public enum ToilCompleteMode { Instant, PatherArrival }

    public class JobDef : Def { public Type driverClass; }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int count = -1;
        /// <summary>
        /// Every index gives targetA; the game's Job also keeps separate targets B and C.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode;
    }

    public static class Toils_Goto
    {
        public static Toil GotoCell(IntVec3 cell, PathEndMode peMode)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () => toil.actor.Position = cell;
            return toil;
        }
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        readonly List<Func<bool>> failConditions = new List<Func<bool>>();
        List<Toil> toils;
        int curToilIndex = -1;

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();

        public void FailOn(Func<bool> condition) => failConditions.Add(condition);
        /// <summary>
        /// Checks only for a destroyed or missing target; the game's version also fails the job
        /// when the target is forbidden to the pawn.
        /// </summary>
        public void FailOnDestroyedNullOrForbidden(TargetIndex ind) => FailOn(() => job.GetTarget(ind).Thing?.Destroyed ?? true);
        public void EndJobWith(JobCondition condition) => pawn.jobs.EndCurrentJob(condition);

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            toils.ForEach(t => t.actor = pawn);
        }

        /// <summary>Checks the fail conditions, then starts the next toil; an instant toil goes straight
        /// on to the one after it, and the job succeeds when none is left.</summary>
        internal void DriverTick()
        {
            if (failConditions.Any(f => f()))
            {
                EndJobWith(JobCondition.Incompletable);
                return;
            }
            do
            {
                if (++curToilIndex >= toils.Count)
                {
                    EndJobWith(JobCondition.Succeeded);
                    return;
                }
                toils[curToilIndex].initAction?.Invoke();
            } while (pawn.jobs.curDriver == this && toils[curToilIndex].defaultCompleteMode == ToilCompleteMode.Instant);
        }
    }

    public class Pawn_JobTracker
    {
        readonly Pawn pawn;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc) => StartJob(job);

        /// <summary>Makes the driver that the job's def names; a driver that cannot make its
        /// reservations ends the job as incompletable.</summary>
        public bool StartJob(Job job)
        {
            EndCurrentJob(JobCondition.InterruptForced);
            curDriver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = job;
            if (!curDriver.TryMakePreToilReservations(true))
            {
                EndCurrentJob(JobCondition.Incompletable);
                return false;
            }
            curDriver.SetupToils();
            return true;
        }

        public void EndCurrentJob(JobCondition condition)
        {
            if (curDriver == null) return;
            curDriver = null;
            lastJobEndCondition = condition;
            pawn.ReleaseReservations();
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class WorkGiverDef : Def
    {
        public Type giverClass;
        WorkGiver_Scanner worker;
        public WorkGiver_Scanner Worker => worker ?? (worker = (WorkGiver_Scanner)Activator.CreateInstance(giverClass));
    }

    public abstract class WorkGiver_Scanner
    {
        public abstract PathEndMode PathEndMode { get; }
        public abstract IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn);
        public abstract bool ShouldSkip(Pawn pawn, bool forced = false);
        public abstract bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false);
        public abstract Job JobOnThing(Pawn pawn, Thing t, bool forced = false);
    }
}
