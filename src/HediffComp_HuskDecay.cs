/*
 * Kills the pawn carrying the hediff a random 2 to 3 days (120000 to 180000 ticks) after the
 * hediff is made, naming the hediff as the cause. The deadline is saved.
 */
using Verse;

namespace TheZone
{
    public class HediffCompProperties_HuskDecay : HediffCompProperties
    {
        public HediffCompProperties_HuskDecay() => compClass = typeof(HediffComp_HuskDecay);
    }

    public class HediffComp_HuskDecay : HediffComp
    {
        private int decayTick = -1;

        public override void CompPostMake()
        {
            base.CompPostMake();
            decayTick = Find.TickManager.TicksGame + Rand.Range(120000, 180000);
        }

        public override void CompPostTick(ref float severityAdjustment)
        {
            // -1 covers comps loaded without a saved deadline, which then never decay.
            if (decayTick < 0 || Pawn.Dead) return;
            if (Find.TickManager.TicksGame < decayTick) return;
            Pawn.Kill(null, parent);
        }

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref decayTick, "decayTick", -1);
        }
    }
}
