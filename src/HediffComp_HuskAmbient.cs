/*
 * Plays husk sounds from the pawn carrying the hediff. While the pawn is spawned and alive, a
 * random ambient clip plays at random intervals drawn from the properties. A random death clip
 * plays where the pawn dies. Adding the comp makes being downed lethal for the pawn, and removing
 * it writes -1 back to that override. The next sound tick is saved, so intervals carry across
 * reloads.
 */
using System;
using Verse;
using Verse.Sound;

namespace TheZone
{
    public class HediffCompProperties_HuskAmbient : HediffCompProperties
    {
        /// <summary>
        /// Bounds in ticks for the gap between ambient sounds; with the defaults, between 1500 and
        /// 4500 ticks.
        /// </summary>
        public int minIntervalTicks = 1500;
        public int maxIntervalTicks = 4500;

        public HediffCompProperties_HuskAmbient() => compClass = typeof(HediffComp_HuskAmbient);
    }

    public class HediffComp_HuskAmbient : HediffComp
    {
        public HediffCompProperties_HuskAmbient Props => (HediffCompProperties_HuskAmbient)props;

        /// <summary>
        /// -1 means not yet scheduled, so the first eligible tick picks a random delay instead of
        /// playing at once.
        /// </summary>
        private int nextSoundTick = -1;

        private static readonly SoundDef[] AmbientSounds =
        {
            STK_DefOf.STK_HuskAmbient1, STK_DefOf.STK_HuskAmbient2, STK_DefOf.STK_HuskAmbient3,
            STK_DefOf.STK_HuskAmbient4, STK_DefOf.STK_HuskAmbient5, STK_DefOf.STK_HuskAmbient6,
            STK_DefOf.STK_HuskAmbient7, STK_DefOf.STK_HuskAmbient8, STK_DefOf.STK_HuskAmbient9,
            STK_DefOf.STK_HuskAmbient10, STK_DefOf.STK_HuskAmbient11, STK_DefOf.STK_HuskAmbient12,
        };

        private static readonly SoundDef[] DeathSounds =
        {
            STK_DefOf.STK_HuskDeath1, STK_DefOf.STK_HuskDeath2, STK_DefOf.STK_HuskDeath3,
            STK_DefOf.STK_HuskDeath4, STK_DefOf.STK_HuskDeath5, STK_DefOf.STK_HuskDeath6,
            STK_DefOf.STK_HuskDeath7, STK_DefOf.STK_HuskDeath8,
        };

        public override void CompPostTick(ref float severityAdjustment)
        {
            base.CompPostTick(ref severityAdjustment);

            // A despawned or dead pawn neither plays nor advances the timer, so a pending sound
            // waits until the pawn is back on a map.
            if (!(Pawn.Spawned && !Pawn.Dead) || Pawn.Map == null) return;

            int now = Find.TickManager.TicksGame;

            if (nextSoundTick < 0)
                nextSoundTick = now + Rand.Range(Props.minIntervalTicks, Props.maxIntervalTicks);

            if (now < nextSoundTick) return;

            // A null entry, for example from an unresolved def, is skipped, but the next interval
            // is still drawn.
            SoundDef clip = AmbientSounds.RandomElement();
            if (clip != null)
                clip.PlayOneShot(SoundInfo.InMap(new TargetInfo(Pawn.Position, Pawn.Map)));

            nextSoundTick = now + Rand.Range(Props.minIntervalTicks, Props.maxIntervalTicks);
        }

        public override void CompPostMake()
        {
            base.CompPostMake();
            // A chance of 1 means this pawn dies whenever it is downed.
            if (Pawn?.health != null) Pawn.health.overrideDeathOnDownedChance = 1f;
        }

        public override void CompPostPostRemoved()
        {
            base.CompPostPostRemoved();
            if (Pawn?.health != null) Pawn.health.overrideDeathOnDownedChance = -1f;
        }

        public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null)
        {
            base.Notify_PawnDied(dinfo, culprit);

            // MapHeld and PositionHeld locate the pawn through its corpse after death.
            if (Pawn?.MapHeld == null) return;

            SoundDef clip = DeathSounds.RandomElement();
            if (clip != null)
                clip.PlayOneShot(SoundInfo.InMap(new TargetInfo(Pawn.PositionHeld, Pawn.MapHeld)));
        }

        public override void CompExposeData()
        {
            base.CompExposeData();
            Scribe_Values.Look(ref nextSoundTick, "nextSoundTick", -1);
        }
    }
}
