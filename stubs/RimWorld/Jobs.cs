// Stands in for the game's API: jobs, the job tracker and job drivers running their toils. A goto
// toil moves the pawn one cell a tick straight toward its target (no path-finding).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch }
    public enum TargetIndex { None, A, B, C }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public bool exitMapOnArrival;
        /// <summary>
        /// Any index gives targetA in this stub, while the game's Job.GetTarget returns targetA,
        /// targetB or targetC to match the index.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
        public override string ToString() => $"{def.defName} to {targetA}";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Map.reachability.CanReach(pawn.Position, dest, peMode, TraverseParms.For(pawn, maxDanger));
    }

    public class Pawn_JobTracker
    {
        private Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;

        public Pawn_JobTracker(Pawn newPawn) { pawn = newPawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, object jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, object thinkTree = null, object tag = null,
            bool fromQueue = false, bool canReturnCurJobToPool = false, bool? keepCarryingThingOverride = null,
            bool continueSleeping = false, bool addToJobsThisTick = true, bool preToilReservationsCanFail = false)
        {
            if (curJob != null) EndCurrentJob(lastJobEndCondition, false);
            var driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            if (!driver.TryMakePreToilReservations(!preToilReservationsCanFail)) return;
            curJob = newJob;
            curDriver = driver;
            Host.Show($"{pawn.Label} starts {newJob}.");
            driver.SetupToils();
        }

        /// <summary>No think tree here: a pawn whose job ends stands idle.</summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnCurJobToPool = true)
        {
            if (curJob == null) return;
            Host.Show($"{pawn.Label} ends {curJob.def.defName} ({condition}).");
            curJob = null;
            curDriver = null;
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class Toil
    {
        public Pawn actor;
        public Action initAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        internal TargetIndex gotoIndex;
    }

    public abstract class JobDriver
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils;
        private int curToilIndex;
        private int ticksLeftThisToil;
        private int toilsStarted;

        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected abstract IEnumerable<Toil> MakeNewToils();

        internal void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (var toil in toils) toil.actor = pawn;
            StartToil(0);
        }

        public void JumpToToil(Toil toil) => StartToil(toils.IndexOf(toil));

        private void StartToil(int index)
        {
            if (index >= toils.Count) { pawn.jobs.EndCurrentJob(JobCondition.Succeeded); return; }
            int started = ++toilsStarted;
            curToilIndex = index;
            Toil toil = toils[index];
            ticksLeftThisToil = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (pawn.jobs.curDriver != this || toilsStarted != started) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Instant) StartToil(index + 1);
        }

        internal void DriverTick()
        {
            Toil toil = toils[curToilIndex];
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) StartToil(curToilIndex + 1);
            if (toil.defaultCompleteMode != ToilCompleteMode.PatherArrival) return;
            IntVec3 dest = job.GetTarget(toil.gotoIndex).Cell;
            IntVec3 pos = pawn.Position;
            if (dest.IsValid && pos != dest)
                pawn.Position = new IntVec3(pos.x + Math.Sign(dest.x - pos.x), pos.y, pos.z + Math.Sign(dest.z - pos.z));
            if (dest.IsValid && pawn.Position != dest) return;
            if (job.exitMapOnArrival) pawn.ExitMap();
            else StartToil(curToilIndex + 1);
        }
    }

    public class JobDriver_Goto : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
        }
    }

    public static class Toils_Goto
    {
        /// <summary>
        /// The peMode argument is ignored here, and the game's path end modes do not apply: the
        /// driver only counts the pawn as arrived when it stands on the target cell itself.
        /// </summary>
        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode) =>
            new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival, gotoIndex = ind };
    }

    public static class Toils_Jump
    {
        public static Toil JumpIf(Toil jumpTarget, Func<bool> condition)
        {
            var toil = new Toil();
            toil.initAction = () => { if (condition()) toil.actor.jobs.curDriver.JumpToToil(jumpTarget); };
            return toil;
        }
    }
}
