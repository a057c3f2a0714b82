/*
 * Keeps the world-wide timing for emissions. On the first tick with no schedule, it sets the first
 * emission from the configured delay. Once game time reaches that tick, it fires the emission
 * incident on a player home map and schedules the next one with random spread. The static Instance
 * gives other code access to the scheduler and is set on construction and again after loading. The
 * next tick and the first-emission flag are saved with the world.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace TheZone
{
    public class WorldComponent_EmissionScheduler : WorldComponent
    {
        public static WorldComponent_EmissionScheduler Instance { get; private set; }
        public int NextEmissionTick => nextEmissionTick;
        public bool HasExperiencedFirstEmission
        {
            get => hasExperiencedFirstEmission;
            set => hasExperiencedFirstEmission = value;
        }

        private int nextEmissionTick = -1;
        private bool hasExperiencedFirstEmission = false;

        public WorldComponent_EmissionScheduler(World world) : base(world) => Instance = this;

        public override void WorldComponentTick()
        {
            int now = Find.TickManager.TicksGame;
            // -1 means no schedule yet, for new worlds and for saves without the value; a 15-day
            // delay gives now + 900000 ticks.
            if (nextEmissionTick < 0)
            {
                float delayDays = TheZoneMod.Settings.firstEmissionDelayDays;
                nextEmissionTick = Find.TickManager.TicksGame + (int)(delayDays * 60000f);
                return;
            }
            if (now < nextEmissionTick) return;
            TryFireEmission();
        }

        private void TryFireEmission()
        {
            var map = Find.AnyPlayerHomeMap;
            // With no home map, the emission is retried one day (60000 ticks) later rather than
            // dropped.
            if (map == null) { nextEmissionTick += 60000; return; }
            // An emission is already running, so the check is pushed back two days.
            if (map.gameConditionManager.ConditionIsActive(STK_DefOf.STK_Emission)) { nextEmissionTick += 120000; return; }

            var parms = new IncidentParms { target = map };
            // If the def lookup yields null, nothing fires, yet the next emission is still
            // scheduled below.
            DefDatabase<IncidentDef>.GetNamed("STK_Emission")?.Worker.TryExecute(parms);
            ScheduleNext();
        }

        public void ScheduleNext()
        {
            float freqDays = TheZoneMod.Settings.emissionFrequencyDays;
            // The spread is ±30%: with 16 days the gap is 11.2 to 20.8 days, that is 672000 to
            // 1248000 ticks.
            float jitter = freqDays * 0.3f;
            float days = freqDays + Rand.Range(-jitter, jitter);
            nextEmissionTick = Find.TickManager.TicksGame + (int)(days * 60000f);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref nextEmissionTick, "nextEmissionTick", -1);
            Scribe_Values.Look(ref hasExperiencedFirstEmission, "hasExperiencedFirstEmission", false);
            // Loading builds a fresh component, so Instance is pointed at the loaded one.
            if (Scribe.mode == LoadSaveMode.PostLoadInit) Instance = this;
        }
    }
}
