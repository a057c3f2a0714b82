/*
 * Runs one storm event as a map game condition that moves through four timed phases: warning,
 * build-up, emission and cooldown. The phase boundaries are drawn once in Init and saved with the
 * game. Each tick, GameConditionTick works out the phase from TicksPassed, calls that phase's
 * entry method once when the phase changes, then runs that phase's per-tick method. The cooldown
 * tick ends the condition itself when the last boundary is reached. Entry and tick methods share
 * the sky blend factor, sound sustainers and timers, which the engine reads back through the sky,
 * weather, wind and draw overrides. Non-colonist pawns queued at build-up are sent to roofed cells
 * or off the map a few per tick. Colonists and tame animals are confined to named areas, and their
 * original areas are recorded by label and put back at cooldown or End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Verse.Sound;
using UnityEngine;

namespace TheZone
{
    /// <summary>
    /// Two clocks are in play: TicksPassed, counted from the condition's start, decides phases,
    /// while Find.TickManager.TicksGame drives sounds, shakes and the periodic modulo checks.
    /// </summary>
    public class GameCondition_STKEmission : GameCondition
    {
        /// <summary>
        /// One game hour in ticks; phase lengths and the countdown conversion are expressed against
        /// it, so MinPhaseTicks comes to 625 ticks.
        /// </summary>
        private const int TicksPerHour    = 2500;
        private const int MinPhaseTicks   = TicksPerHour / 4;    // 0.25h
        private const int MaxPhaseTicks   = TicksPerHour;        // 1h

        // Phase boundaries
        private int phaseWarningEnd;  // TicksPassed where warning ends
        /// <summary>
        /// Together with phaseWarningEnd these are cumulative offsets from the condition's start,
        /// so each boundary is the previous one plus that phase's length and they only increase.
        /// </summary>
        private int phaseBuildupEnd;  // TicksPassed where buildup ends
        private int phaseEmissionEnd; // TicksPassed where emission ends (= cooldown start)
        private int phaseCooldownEnd; // TicksPassed where cooldown ends (= condition end)

        /// <summary>
        /// Changed only in GameConditionTick; the getters, overrides and the static ShelterActive
        /// read it, so it follows the boundaries one condition tick at a time.
        /// </summary>
        private EmissionPhase currentPhase = EmissionPhase.Warning;
        /// <summary>
        /// Set by each phase's tick method and by OnEnterCooldown, read by SkyTargetLerpFactor and
        /// GameConditionDraw; 0 leaves the normal sky and 1 shows PeakEmissionSky fully.
        /// </summary>
        private float skyLerpFactor = 0f;   // 0..1 driven by phase
        /// <summary>
        /// -1 means no shake is scheduled; TickEmission only shakes once this holds a positive game
        /// tick, which OnEnterEmission sets.
        /// </summary>
        private int   nextShakeTick = -1;

        // Flee arrays
        private List<Pawn> pendingShelterQueue = new List<Pawn>();
        /// <summary>
        /// Both queues are filled in OnEnterBuildup and worked through five entries per tick;
        /// entries are never removed, so each index simply marks how far its queue has been
        /// processed.
        /// </summary>
        private List<Pawn> pendingFleeQueue    = new List<Pawn>();
        private int shelterQueueIndex = 0;
        private int fleeQueueIndex    = 0;

        // Emission ambient timer
        private int nextAmbientSoundTick = -1;

        // Buildup ambient timer (separate from emission)
        private int nextBuildupAmbientTick = -1;

        // Sustainers
        private Sustainer emissionDroneSustainer;
        /// <summary>
        /// Neither sustainer is saved; after a load they are null and the tick methods spawn them
        /// again when needed.
        /// </summary>
        private Sustainer atmosphereSustainer;

        // Shelter area restriction
        private bool shelterRestrictionApplied = false;
        /// <summary>
        /// Parallel lists: the label at index i is the area pawn i had before the shelter area was
        /// applied, or an empty string if it had none. Labels rather than Area objects are kept so
        /// they save as plain values.
        /// </summary>
        private List<Pawn> shelterRestrictedPawns = new List<Pawn>();
        private List<string> shelterOriginalAreaLabels = new List<string>();

        // Animal shelter area restriction
        private bool animalShelterRestrictionApplied = false;
        /// <summary>
        /// Same pairing as the colonist lists, for player-owned animals confined to the animal
        /// shelter area.
        /// </summary>
        private List<Pawn> animalShelterRestrictedPawns = new List<Pawn>();
        private List<string> animalShelterOriginalAreaLabels = new List<string>();

        // Ambient rotation list
        private static readonly SoundDef[] AmbientSounds = new SoundDef[]
        {
            STK_DefOf.STK_EmissionAmbient1,
            STK_DefOf.STK_EmissionAmbient2,
            STK_DefOf.STK_EmissionAmbient3,
            STK_DefOf.STK_EmissionAmbient4,
            STK_DefOf.STK_EmissionAmbient5,
            STK_DefOf.STK_EmissionAmbient6,
        };

        // Peak emission sky — deep crimson, oppressive
        private static readonly SkyTarget PeakEmissionSky = new SkyTarget(
            0.32f,
            new SkyColorSet(
                new Color(0.55f, 0.00f, 0.00f), // sky       — blood red overhead
                new Color(0.25f, 0.00f, 0.00f), // shadow    — dark crimson
                new Color(1.00f, 0.02f, 0.00f), // overlay   — searing orange-red
                1.1f
            ),
            1f,
            1f
        );

        // Cached edge cells for red barrier (computed once)
        private List<IntVec3> _cachedEdgeCells;

        /// <summary>
        /// Checks every loaded map and returns true as soon as one has this condition in Buildup or
        /// Emission; Warning and Cooldown do not count, and with no game or no map list it is
        /// false.
        /// </summary>
        public static bool ShelterActive
        {
            get
            {
                if (Current.Game?.Maps == null) return false;
                foreach (Map map in Current.Game.Maps)
                {
                    GameCondition_STKEmission cond = map.gameConditionManager?.GetActiveCondition<GameCondition_STKEmission>();
                    if (cond == null) continue;
                    EmissionPhase phase = cond.currentPhase;
                    if (phase == EmissionPhase.Buildup || phase == EmissionPhase.Emission) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// These labels are fixed English text, not translation keys like the letters this class
        /// sends.
        /// </summary>
        public string PhaseName
        {
            get
            {
                switch (this.currentPhase)
                {
                    case EmissionPhase.Warning:   return "Emission Warning";
                    case EmissionPhase.Buildup:   return "Emission Incoming";
                    case EmissionPhase.Emission:  return "Emission Active";
                    case EmissionPhase.Cooldown:  return "Emission Passing";
                    default:                      return "Zone Emission";
                }
            }
        }

        public string CountdownText
        {
            get
            {
                int ticks = GetCurrentPhaseTicksLeft();
                // Zero or less shows up on the tick the cooldown reaches its end, or when a
                // boundary has been passed before GameConditionTick moves currentPhase on.
                if (ticks <= 0) return "transitioning...";
                // ticks * 60 / TicksPerHour turns ticks into whole game minutes, which the next
                // two lines split into hours and minutes. Example: 3000 ticks gives 72, so h = 1,
                // m = 12 and the text reads 1h 12m remaining; 1800 ticks gives 43m remaining.
                int gameMinutes = ticks * 60 / TicksPerHour;
                int h = gameMinutes / 60;
                int m = gameMinutes % 60;
                return h > 0 ? $"{h}h {m:00}m remaining" : $"{m}m remaining";
            }
        }

        /// <summary>
        /// Ticks until the current phase's end boundary, on the same TicksPassed clock that
        /// GameConditionTick uses.
        /// </summary>
        public int GetCurrentPhaseTicksLeft()
        {
            int ticksPassed = base.TicksPassed;
            switch (this.currentPhase)
            {
                case EmissionPhase.Warning:  return phaseWarningEnd - ticksPassed;
                case EmissionPhase.Buildup:  return phaseBuildupEnd - ticksPassed;
                case EmissionPhase.Emission: return phaseEmissionEnd - ticksPassed;
                case EmissionPhase.Cooldown: return phaseCooldownEnd - ticksPassed;
                default:                     return 0;
            }
        }

        /// <summary>
        /// Warning entry effects run from here rather than from GameConditionTick, because
        /// currentPhase starts as Warning and the tick only calls an entry method when the phase
        /// changes.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Permanent stops the base class from ending the condition on a duration; TickCooldown
            // calls End itself once phaseCooldownEnd is reached.
            base.Permanent = true;

            // Warning, buildup and cooldown last a random 0.25h–1h each, emission 1h (fixed)
            int warningTicks   = Rand.Range(MinPhaseTicks, MaxPhaseTicks);
            int buildupTicks   = Rand.Range(MinPhaseTicks, MaxPhaseTicks);
            int emissionTicks  = TicksPerHour;
            int cooldownTicks  = Rand.Range(MinPhaseTicks, MaxPhaseTicks);

            // Boundaries accumulate. Example: warning 1000, buildup 800, emission 2500 and
            // cooldown 1500 ticks give ends at 1000, 1800, 4300 and 5800, so the whole event lasts
            // 5800 ticks.
            phaseWarningEnd  = warningTicks;
            phaseBuildupEnd  = phaseWarningEnd + buildupTicks;
            phaseEmissionEnd = phaseBuildupEnd + emissionTicks;
            phaseCooldownEnd = phaseEmissionEnd + cooldownTicks;

            // Open timer window in top-right corner
            Find.WindowStack.Add(new Window_EmissionTimer(this));

            // Trigger warning phase entry effects immediately
            OnEnterWarning();
        }

        /// <summary>
        /// The phase is derived fresh from the boundaries every tick, so a jump in TicksPassed that
        /// crosses more than one boundary runs only the entry method of the phase it lands in.
        /// </summary>
        public override void GameConditionTick()
        {
            int ticksPassed = base.TicksPassed;

            // Determine current phase from tick boundaries
            EmissionPhase desiredPhase = GetExpectedPhase(ticksPassed);

            // Phase transition
            if (desiredPhase != this.currentPhase)
            {
                // The entry method runs before the same tick's phase method, so the first tick of
                // a phase already sees what the entry set up, such as the timers scheduled in
                // OnEnterEmission.
                this.currentPhase = desiredPhase;
                switch (this.currentPhase)
                {
                    case EmissionPhase.Buildup:  this.OnEnterBuildup();  break;
                    case EmissionPhase.Emission: this.OnEnterEmission(); break;
                    case EmissionPhase.Cooldown: this.OnEnterCooldown(); break;
                }
            }

            switch (this.currentPhase)
            {
                case EmissionPhase.Warning:  this.TickWarning(ticksPassed);  break;
                case EmissionPhase.Buildup:  this.TickBuildup(ticksPassed);  break;
                case EmissionPhase.Emission: this.TickEmission(ticksPassed); break;
                case EmissionPhase.Cooldown: this.TickCooldown(ticksPassed); break;
            }
        }

        /// <summary>
        /// Each boundary is exclusive: at tp equal to phaseWarningEnd the result is already
        /// Buildup. Anything at or past phaseEmissionEnd is Cooldown, including ticks after
        /// phaseCooldownEnd.
        /// </summary>
        private EmissionPhase GetExpectedPhase(int tp)
        {
            if (tp < phaseWarningEnd)        return EmissionPhase.Warning;
            if (tp < phaseBuildupEnd)        return EmissionPhase.Buildup;
            if (tp < phaseEmissionEnd) return EmissionPhase.Emission;
            return EmissionPhase.Cooldown;
        }

        // --- Phase entry callbacks ---

        private void OnEnterWarning()
        {
            // The scheduler world component holds the once-per-world flag; if the component is
            // missing, firstTime stays false and the normal warning letter is sent.
            WorldComponent_EmissionScheduler scheduler = Find.World?.GetComponent<WorldComponent_EmissionScheduler>();
            bool firstTime = scheduler != null && !scheduler.HasExperiencedFirstEmission;
            // The flag is set before the dialog is built, so only this one warning shows the
            // first-contact text.
            if (firstTime) scheduler.HasExperiencedFirstEmission = true;

            if (firstTime)
            {
                ShowFirstContactDialog();
            }
            else
            {
                Find.LetterStack.ReceiveLetter(
                    "STK_WarningLabel".Translate(),
                    "STK_WarningDesc".Translate(),
                    LetterDefOf.NeutralEvent);
            }
            // Restrictions start in whichever phase the settings name; the same check sits in the
            // build-up and emission entry methods, so only the chosen phase's entry applies them.
            if (TheZoneMod.Settings.shelterStartPhase == ShelterRestrictionStart.Warning)
            {
                ApplyShelterRestriction();
                ApplyAnimalShelterRestriction();
            }
        }

        private static void ShowFirstContactDialog()
        {
            // Build header with attention-grabbing colored title
            string header = "<color=#ff4a1a>" + "STK_FirstContactTitle".Translate() + "</color>";

            // Build body — highlight key phrases before displaying
            string body = "STK_FirstContactText".Translate();
            // Replace returns the text unchanged when a phrase is absent, so these highlights only
            // appear where the translated text contains these exact English phrases.
            body = body.Replace("It is defending itself.", "<i>It is defending itself.</i>");
            body = body.Replace("Your colony is now subject to deadly Zone emissions", "<b>Your colony is now subject to deadly Zone emissions</b>");
            body = body.Replace("You must react fast", "<color=#ff4a1a>You must react fast</color>");
            body = body.Replace("Ally and enemy alike respect the indifference of The Zone.", "<i>Ally and enemy alike respect the indifference of The Zone.</i>");
            body = body.Replace("MOD OPTIONS", "<b>MOD OPTIONS</b>");
            body = body.Replace("Tip:", "<i>Tip:</i>");

            // The coloured header is passed as the window title, and OK is the only button.
            Find.WindowStack.Add(new Dialog_MessageBox(
                body,
                "OK".Translate(),
                null,
                null,
                null,
                header,
                false,
                null,
                null,
                WindowLayer.Dialog));
        }

        /// <summary>
        /// Starts the build-up sound, schedules the first ambient sound, applies restrictions if
        /// set to start here, and sorts spawned non-colonist pawns into the two queues that
        /// TickBuildup works through.
        /// </summary>
        private void OnEnterBuildup()
        {
            // Start atmosphere sustainer silent; it fades in over buildup duration
            if (atmosphereSustainer == null || atmosphereSustainer.Ended)
            {
                atmosphereSustainer = STK_DefOf.STK_EmissionAtmosphere.TrySpawnSustainer(
                    SoundInfo.OnCamera(MaintenanceType.PerTick));
                // Starting at zero volume lets TickBuildup raise it with progress instead of
                // cutting in at full level.
                atmosphereSustainer.info.volumeFactor = 0f;
            }
            // Play the incoming storm warning
            STK_DefOf.STK_EmissionWarning.PlayOneShotOnCamera(null);

            // Schedule first buildup ambient sound in 5-10s
            nextBuildupAmbientTick = Find.TickManager.TicksGame + Rand.Range(300, 600);

            if (TheZoneMod.Settings.shelterStartPhase == ShelterRestrictionStart.Buildup)
            {
                ApplyShelterRestriction();
                ApplyAnimalShelterRestriction();
            }
            Map map = base.SingleMap;
            if (map == null) return;

            // ToList takes a snapshot, so the queues hold only the pawns present now; pawns
            // arriving later are reached only by ReenforceShelterJobs during the emission.
            foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (p.Dead || p.IsColonist) continue;
                // Wild means an animal with no faction, which is sent to flee the map. Player
                // animals and every non-animal non-colonist, such as visitors or raiders, go to
                // the shelter queue. Animals of another faction match neither branch and are not
                // queued.
                bool isWildAnimal   = p.RaceProps.Animal && p.Faction == null;
                bool isTamedAnimal  = p.RaceProps.Animal && p.Faction == Faction.OfPlayer;
                if (isWildAnimal)
                    pendingFleeQueue.Add(p);
                else if (isTamedAnimal || !p.RaceProps.Animal)
                    pendingShelterQueue.Add(p);
            }
        }

        private void OnEnterEmission()
        {
            // After this first shake TickEmission reschedules the next one every 80 to 200 ticks.
            nextShakeTick   = Find.TickManager.TicksGame + 500; // first shake after ~8 real seconds
            nextAmbientSoundTick = Find.TickManager.TicksGame + Rand.Range(120, 180);

            // Set colony dread
            ApplyEmissionDread();

            // Start looping drone sustainer
            EnsureEmissionDrone();

            if (TheZoneMod.Settings.shelterStartPhase == ShelterRestrictionStart.Emission)
            {
                ApplyShelterRestriction();
                ApplyAnimalShelterRestriction();
            }
            // Clear emission exposure — pawns at emission start get a clean slate
            Map map = base.SingleMap;
            if (map != null)
            {
                foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
                {
                    // Removing the hediff rather than lowering it means ApplyEmissionExposure
                    // creates a fresh one at the first unroofed update, so severity climbs from
                    // zero.
                    Hediff exposure = p.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
                    if (exposure != null)
                        p.health.RemoveHediff(exposure);
                }
            }
            Find.CameraDriver?.shaker.DoShake(35f, 120);

            // Force STK_EmissionStorm weather, with its age set to 4000 ticks
            // Setting the weather age to 4000 right after TransitionTo makes the storm show at
            // full strength at once rather than blending in; the check skips this when the storm
            // is already current.
            if (map != null && map.weatherManager.curWeather != STK_DefOf.STK_EmissionStorm)
            {
                map.weatherManager.TransitionTo(STK_DefOf.STK_EmissionStorm);
                map.weatherManager.curWeatherAge = 4000;
            }
        }

        /// <summary>
        /// Ends the drone, drops the sky to where TickCooldown's fade starts, switches the weather
        /// back, gives roofed colonists the survived memory, releases shelter jobs and restores the
        /// recorded areas.
        /// </summary>
        private void OnEnterCooldown()
        {
            emissionDroneSustainer?.End();
            emissionDroneSustainer = null;

            // 0.3 matches the start of the Lerp in TickCooldown, so the sky drops from its
            // emission level in one step and then fades smoothly to 0.
            skyLerpFactor = 0.3f;
            Find.CameraDriver?.shaker.DoShake(20f, 90);

            Find.LetterStack.ReceiveLetter(
                "STK_CooldownLabel".Translate(),
                "STK_CooldownDesc".Translate(),
                LetterDefOf.PositiveEvent);

            Map map = base.SingleMap;
            if (map == null) return;

            // Restore normal weather
            WeatherDef stormDef = DefDatabase<WeatherDef>.GetNamed("RainyThunderstorm", false);
            // GetNamed with false returns null when no such weather exists, and the weather is
            // then left as is. Clearing the live event list stops weather events still running
            // from the storm.
            if (stormDef != null && map.weatherManager.curWeather != stormDef)
            {
                map.weatherManager.TransitionTo(stormDef);
                map.weatherManager.curWeatherAge = 4000;
                map.weatherManager.eventHandler.LiveEventsListForReading.Clear();
            }

            // Raise husks (skipped if setting disabled)
            if (TheZoneMod.Settings.enableHusks) EmissionHuskUtility.RiseHusks(map);

            // Survived memory for pawns still roofed
            foreach (Pawn p in map.mapPawns.FreeColonists)
            {
                // Only colonists standing on a roofed cell at this moment get the memory; being
                // roofed is judged at their current cell alone.
                if (p.Dead) continue;
                if (!map.roofGrid.Roofed(p.Position)) continue;
                p.needs?.mood?.thoughts?.memories?.TryGainMemory(STK_DefOf.STK_SurvivedEmission);
            }

            // Release pawns from shelter
            ReleaseShelteredPawns(true);

            // Restore shelter area permissions
            RestoreShelterRestrictions();
        }

        // --- Per-phase tick logic ---

        private void TickWarning(int tp)
        {
            // Nothing happens during warning — wait for Buildup
        }

        private void TickBuildup(int tp)
        {
            // SkyLerp 0 → 0.3: incoming storm preview
            float progress = (float)(tp - phaseWarningEnd) / (phaseBuildupEnd - phaseWarningEnd);
            // progress runs from 0 at phaseWarningEnd to 1 at phaseBuildupEnd. Example: ends at
            // 1000 and 1800 with tp 1400 give progress 0.5, a sky factor of 0.15 and half the
            // atmosphere volume.
            skyLerpFactor = progress * 0.3f;

            // Fade atmosphere in over buildup
            if (atmosphereSustainer == null || atmosphereSustainer.Ended)
            {
                // Recreated at zero volume if lost, for instance after a load, then raised to
                // progress below; a per-tick sustainer keeps playing only while Maintain is called
                // every tick.
                atmosphereSustainer = STK_DefOf.STK_EmissionAtmosphere.TrySpawnSustainer(
                    SoundInfo.OnCamera(MaintenanceType.PerTick));
                atmosphereSustainer.info.volumeFactor = 0f;
            }
            atmosphereSustainer.info.volumeFactor = progress;
            atmosphereSustainer.Maintain();

            // Spread flee queue over successive ticks
            ProcessShelterQueue();
            // Each call handles at most five entries of its queue, so a queue of 12 is done in
            // three ticks (5, 5, 2).
            ProcessFleeQueue();

            // Release roofed pawns and re-check restriction slots every ~1 second (60 ticks)
            if (Find.TickManager.TicksGame % 60 == 0) ReleaseShelteredPawns(false);
            // Re-applying every 60 ticks catches colonists and animals that joined or spawned
            // after the first application; the Apply methods keep the original label recorded the
            // first time.
            if (Find.TickManager.TicksGame % 60 == 0)
            {
                if (shelterRestrictionApplied) ApplyShelterRestriction();
                if (animalShelterRestrictionApplied) ApplyAnimalShelterRestriction();
            }

            // Buildup ambient — random sound from all 6, plays at 50% over camera
            if (Find.TickManager.TicksGame >= nextBuildupAmbientTick)
            {
                // RandomElement picks uniformly from the six; a null entry is skipped but still
                // resets the timer below.
                SoundDef snd = AmbientSounds.RandomElement();
                if (snd != null)
                {
                    SoundInfo info = SoundInfo.OnCamera();
                    info.volumeFactor = 0.5f;
                    snd.PlayOneShot(info);
                }
                // 300 to 600 ticks between build-up sounds, compared with 120 to 180 during the
                // emission.
                nextBuildupAmbientTick = Find.TickManager.TicksGame + Rand.Range(300, 600);
            }
        }

        private void TickEmission(int tp)
        {
            // SkyLerp 0.85 → 1 over emission + 5% oscillation pulse
            // The sine wave adds a faint ~45s real-time heartbeat so the sky isn't perfectly static
            float progress = (float)(tp - phaseBuildupEnd) / (phaseEmissionEnd - phaseBuildupEnd);
            // The sine period is 2700 ticks of TicksGame, so the pulse is not aligned with the
            // phase start.
            float pulse = Mathf.Sin(Find.TickManager.TicksGame / 2700f * Mathf.PI * 2f) * 0.05f;
            // Example: at progress 0 with the pulse at its peak the factor is 0.85 + 0.05 = 0.9;
            // at progress 1 it is 1.0 plus or minus 0.05, and Clamp01 caps the top at 1.
            skyLerpFactor = Mathf.Clamp01(0.85f + progress * 0.15f + pulse);

            // Forced storm random shakes
            if (nextShakeTick > 0 && Find.TickManager.TicksGame >= nextShakeTick)
            {
                // Shake strength is random between 10 and 20, and the next shake comes 80 to 200
                // ticks later.
                Find.CameraDriver?.shaker.DoShake(Rand.Range(10f, 20f), 180);
                nextShakeTick = Find.TickManager.TicksGame + Rand.Range(80, 200);
            }

            // Apply exposure every 30 ticks
            if (Find.TickManager.TicksGame % 30 == 0)
                ApplyEmissionExposure();

            // Refresh dread every 500 ticks so it never expires while the storm is ongoing
            if (Find.TickManager.TicksGame % 500 == 0)
                ApplyEmissionDread();

            // Re-enforce seek-shelter jobs every 10 ticks — catches pawns doing other jobs due
            // to pathing failures or interruptions, without spamming the AI every single tick
            if (Find.TickManager.TicksGame % 10 == 0)
                ReenforceShelterJobs();

            // Release newly roofed pawns — every ~1s
            if (Find.TickManager.TicksGame % 60 == 0)
                ReleaseShelteredPawns(false);

            // Weather: force storm is handled entirely in OnEnterEmission() — no per-tick machinery needed

            // Ambient sound — random sound from all 6, plays once on camera
            // Fires at nextAmbientSoundTick which resets at emission entry for a clean start
            if (Find.TickManager.TicksGame >= nextAmbientSoundTick)
            {
                SoundDef snd = AmbientSounds.RandomElement();
                if (snd != null)
                    snd.PlayOneShotOnCamera(null);
                nextAmbientSoundTick = Find.TickManager.TicksGame + Rand.Range(120, 180);
            }

            // Maintain atmosphere sustainer at full + drone
            if (atmosphereSustainer == null || atmosphereSustainer.Ended)
            {
                atmosphereSustainer = STK_DefOf.STK_EmissionAtmosphere.TrySpawnSustainer(
                    SoundInfo.OnCamera(MaintenanceType.PerTick));
                // If the atmosphere was lost, for instance after loading mid-emission, it comes
                // back straight at full volume rather than fading in.
                atmosphereSustainer.info.volumeFactor = 1f;
            }
            atmosphereSustainer.info.volumeFactor = 1f;
            atmosphereSustainer.Maintain();

            // Called every tick so the drone restarts whenever it has ended or is missing after a
            // load.
            EnsureEmissionDrone();

            // Re-apply shelter restrictions every ~1s (catches mid-emission changes)
            if (Find.TickManager.TicksGame % 60 == 0)
            {
                if (shelterRestrictionApplied)  ApplyShelterRestriction();
                if (animalShelterRestrictionApplied) ApplyAnimalShelterRestriction();
            }
        }

        private void TickCooldown(int tp)
        {
            // SkyLerp from 0.3 → 0 over cooldown
            float progress = (float)(tp - phaseEmissionEnd) / (phaseCooldownEnd - phaseEmissionEnd);
            // Mathf.Lerp clamps progress, so the sky goes from 0.3 down to 0 and stays at 0 for
            // any tick past the end.
            skyLerpFactor = Mathf.Lerp(0.3f, 0f, progress);

            // Fade atmosphere out over cooldown
            if (atmosphereSustainer != null && !atmosphereSustainer.Ended)
            {
                // Volume falls from 1 to 0 over the same progress; the sustainer is not recreated
                // here, so if it is missing the cooldown stays silent.
                atmosphereSustainer.info.volumeFactor = Mathf.Lerp(1f, 0f, progress);
                atmosphereSustainer.Maintain();
            }

            // Reduce emission exposure every ~1 second
            if (Find.TickManager.TicksGame % 60 == 0) ReduceEmissionExposure();

            // Release pawns that reach a roof only now; their shelter job never ends by itself
            if (Find.TickManager.TicksGame % 60 == 0) ReleaseShelteredPawns(false);

            // Random wildlife respawn throughout cooldown
            if (Find.TickManager.TicksGame % 600 == 0) TryRespawnWildAnimal();

            // Phase complete
            if (tp >= phaseCooldownEnd) this.End();
        }

        // --- Emission exposure ---
        private void ApplyEmissionExposure()
        {
            // Called every 30 ticks during the emission. With the setting at 100% each call adds
            // 0.048, so severity passes 0.25 on the 6th call (0.288) and reaches the cap of 1 on
            // the 21st, about 630 ticks unroofed; at 50% each step is 0.024.
            Map map = base.SingleMap;
            if (map == null) return;
            const float rampPerCall = 0.048f;
            float multiplier = TheZoneMod.Settings.exposureSeverityPercent / 100f;
            float severityGain = rampPerCall * multiplier;
            foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (p.Dead) continue;
                if (p.health.hediffSet.HasHediff(STK_DefOf.STK_EmissionHusk)) continue; // husks are immune
                // Only the pawn's own cell is checked; while roofed the pawn gains nothing, but
                // severity already built up is kept, not reduced.
                if (map.roofGrid.Roofed(p.Position)) continue;
                Hediff existing = p.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
                if (existing == null)
                {
                    existing = HediffMaker.MakeHediff(STK_DefOf.STK_EmissionExposure, p);
                    p.health.AddHediff(existing);
                }
                // Mathf.Min holds severity at 1 however long the pawn stays out.
                existing.Severity = Mathf.Min(existing.Severity + severityGain, 1f);

                // Red flash once severity reaches 25%, growing with severity
                if (existing.Severity >= 0.25f)
                    FleckMaker.Static(p.DrawPos, map, FleckDefOf.ExplosionFlash,
                        0.5f + existing.Severity * 0.5f);
            }
        }

        /// <summary>
        /// Called every 60 ticks in the cooldown, taking 0.01 off each time; a pawn at severity 1
        /// would need 100 calls, 6000 ticks, more than any cooldown, so End removes whatever
        /// remains.
        /// </summary>
        private void ReduceEmissionExposure()
        {
            Map map = base.SingleMap;
            if (map == null) return;
            foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (p.Dead) continue;
                Hediff hediff = p.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
                if (hediff == null) continue;
                hediff.Severity -= 0.01f;
                // The hediff is removed once severity reaches zero so no empty exposure entry
                // lingers.
                if (hediff.Severity <= 0f) p.health.RemoveHediff(hediff);
            }
        }

        // Applies the dread memory to all living free colonists.
        private void ApplyEmissionDread()
        {
            // Called at emission entry and every 500 ticks during it; how repeated gains of the
            // same memory combine is up to TryGainMemory and the thought's def.
            Map map = base.SingleMap;
            if (map == null) return;

            foreach (Pawn p in map.mapPawns.FreeColonists)
            {
                if (p.Dead) continue;
                if (p.needs?.mood?.thoughts?.memories == null) continue;
                p.needs.mood.thoughts.memories.TryGainMemory(STK_DefOf.STK_EmissionDread);
            }
        }

        // --- Wildlife ---
        private void TryRespawnWildAnimal()
        {
            // Passes 40% of the time; with a call every 600 ticks that is roughly one spawn
            // attempt per 1500 ticks of cooldown.
            if (Rand.Value > 0.4f) return;
            Map map = base.SingleMap;
            if (map == null) return;
            // Biome-native animals only
            List<PawnKindDef> biomeAnimals = map.Biome.AllWildAnimals.ToList();
            // A biome with no wild animals spawns nothing.
            if (biomeAnimals.Count == 0) return;
            PawnKindDef kind = biomeAnimals.RandomElement();
            PawnGenerationRequest request = new PawnGenerationRequest(
                kind, null, PawnGenerationContext.NonPlayer,
                (PlanetTile)(-1), false, false, false, false, false, 1f,
                false, true, false, true, true, false, false, false, false,
                0f, 0f, null, 1f, null, null, null, null,
                null, null, null, null, null, null, null, null, false, false, false, false,
                null, null, null, null, null, 0f, DevelopmentalStage.Adult,
                null, null, null, false, false, false, -1, 0, false);
            // If no free standable edge cell is found the generated pawn is destroyed, so it is
            // never left unspawned.
            Pawn pawn = PawnGenerator.GeneratePawn(request);
            if (CellFinder.TryFindRandomEdgeCellWith(
                c => c.Standable(map) && c.GetFirstPawn(map) == null,
                map, 0f, out IntVec3 spawnCell))
                GenSpawn.Spawn(pawn, spawnCell, map);
            else
                pawn.Destroy();
        }

        // --- Shelter routing ---
        private void ProcessShelterQueue()
        {
            // The index only moves forward, and entries skipped as dead or despawned still count
            // toward the batch of five.
            if (shelterQueueIndex >= pendingShelterQueue.Count) return;
            Map map = base.SingleMap;
            if (map == null) return;
            // Example: index 10 with 12 entries gives batchEnd 12, so two pawns are handled and
            // the queue is then finished.
            int batchEnd = Mathf.Min(shelterQueueIndex + 5, pendingShelterQueue.Count);
            for (int i = shelterQueueIndex; i < batchEnd; i++)
            {
                Pawn p = pendingShelterQueue[i];
                if (p == null || p.Dead || !p.Spawned) continue;
                AssignShelterJob(p, map);
            }
            shelterQueueIndex = batchEnd;
        }

        /// <summary>
        /// Same five-per-tick batching as the shelter queue, for wild animals sent off the map.
        /// </summary>
        private void ProcessFleeQueue()
        {
            if (fleeQueueIndex >= pendingFleeQueue.Count) return;
            Map map = base.SingleMap;
            if (map == null) return;
            int batchEnd = Mathf.Min(fleeQueueIndex + 5, pendingFleeQueue.Count);
            for (int i = fleeQueueIndex; i < batchEnd; i++)
            {
                Pawn p = pendingFleeQueue[i];
                if (p == null || p.Dead || !p.Spawned) continue;
                AssignFleeJob(p);
            }
            fleeQueueIndex = batchEnd;
        }

        private void AssignShelterJob(Pawn pawn, Map map)
        {
            // Downed pawns, pawns already under a roof and pawns already on the shelter job are
            // left alone, so repeated calls from ReenforceShelterJobs do not restart the job every
            // ten ticks.
            if (pawn.Downed) return;
            if (map.roofGrid.Roofed(pawn.Position)) return;
            if (pawn.CurJobDef == STK_DefOf.STK_SeekShelter) return;

            if (!TryFindShelterCell(pawn, map, out IntVec3 target)) return;

            Job job = JobMaker.MakeJob(STK_DefOf.STK_SeekShelter, target);
            // InterruptForced ends whatever the pawn was doing, and the old job is not resumed
            // afterwards.
            pawn.jobs.StartJob(job, JobCondition.InterruptForced, null,
                resumeCurJobAfterwards: false, cancelBusyStances: true);
        }

        private static void AssignFleeJob(Pawn pawn)
        {
            // With no exit spot the pawn keeps its current job; exitMapOnArrival makes it leave
            // the map when it reaches the spot.
            if (!RCellFinder.TryFindBestExitSpot(pawn, out IntVec3 target)) return;
            Job job = JobMaker.MakeJob(JobDefOf.Goto, target);
            job.exitMapOnArrival = true;
            pawn.jobs.StartJob(job, JobCondition.InterruptForced, null,
                resumeCurJobAfterwards: false, cancelBusyStances: true);
        }

        /// <summary>
        /// Ends the shelter job of pawns that have reached a roofed cell. Build-up, emission and
        /// cooldown ticks call it with nudgeOutdoor false; the cooldown entry calls it once with
        /// true so sheltered animals are also sent back to open ground.
        /// </summary>
        private void ReleaseShelteredPawns(bool nudgeOutdoor = false)
        {
            Map map = base.SingleMap;
            if (map == null) return;

            foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (p == null || p.Dead || !p.Spawned) continue;
                Job job = p.jobs.curJob;
                if (job == null || job.def != STK_DefOf.STK_SeekShelter) continue;

                // Pawns still in the open keep their shelter job.
                if (!map.roofGrid.Roofed(p.Position)) continue;

                // End the shelter job — normal AI will re-evaluate on next interrupt/cycle
                p.jobs.EndCurrentJob(JobCondition.InterruptForced, startNewJob: true, canReturnCurJobToPool: true);

                // Optionally send animals back out to a nearby unroofed cell
                // so they don't stall waiting for the next think cycle
                if (nudgeOutdoor && p.RaceProps.Animal)
                {
                    // Looks for a standable unroofed cell within 10 cells; the Goto starts only if
                    // a valid cell comes back.
                    IntVec3 wanderTarget = CellFinder.RandomClosewalkCellNear(
                        p.Position, map, 10,
                        c => c.Standable(map) && !map.roofGrid.Roofed(c));
                    if (wanderTarget.IsValid)
                    {
                        Job wander = JobMaker.MakeJob(JobDefOf.Goto, wanderTarget);
                        p.jobs.StartJob(wander, JobCondition.InterruptForced, null,
                            resumeCurJobAfterwards: false);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the radial pattern outward from the pawn, so the first roofed, standable and
        /// reachable cell found is the nearest in radial order within a radius of 60.
        /// </summary>
        private static bool TryFindShelterCell(Pawn pawn, Map map, out IntVec3 target)
        {
            IntVec3 best = IntVec3.Invalid;
            int numCells = GenRadial.NumCellsInRadius(60f);
            for (int i = 0; i < numCells; i++)
            {
                IntVec3 cell = pawn.Position + GenRadial.RadialPattern[i];
                if (cell.InBounds(map) && cell.Standable(map) && map.roofGrid.Roofed(cell)
                    && pawn.CanReach(cell, PathEndMode.OnCell, Danger.Deadly))
                {
                    best = cell;
                    break;
                }
            }

            if (best.IsValid)
            {
                // Collects up to 25 roofed standable cells within 30 of that nearest cell, itself
                // included, and picks one at random so pawns heading for the same building spread
                // out instead of sharing one cell.
                List<IntVec3> candidates = new List<IntVec3> { best };
                int numCandidates = GenRadial.NumCellsInRadius(30f);
                for (int j = 1; j < numCandidates && candidates.Count < 25; j++)
                {
                    IntVec3 c = best + GenRadial.RadialPattern[j];
                    if (c.InBounds(map) && c.Standable(map) && map.roofGrid.Roofed(c))
                        candidates.Add(c);
                }
                target = candidates.RandomElement();
                return true;
            }

            // With no roofed cell in range, the map exit spot becomes the shelter job's target
            // instead.
            if (RCellFinder.TryFindBestExitSpot(pawn, out IntVec3 exitSpot))
            {
                target = exitSpot;
                return true;
            }

            target = IntVec3.Invalid;
            return false;
        }

        // Periodically re-checks outdoor non-colonist pawns and re-enforces their shelter job.
        // Covers pawns that got stuck or were interrupted into other jobs mid-storm.
        private void ReenforceShelterJobs()
        {
            // Unlike the build-up queue, this checks every spawned pawn on each call, so pawns
            // that arrived after build-up are routed too. Dead, downed, colonists, husks, wild
            // animals and anyone already roofed are skipped.
            Map map = base.SingleMap;
            if (map == null) return;

            foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
            {
                if (p.Dead || p.Downed) continue;
                if (p.IsColonist) continue; // colonists don't get shelter job routing
                if (p.health.hediffSet.HasHediff(STK_DefOf.STK_EmissionHusk)) continue;
                // Wild animals are left to the flee jobs from build-up rather than sent to
                // shelter.
                if (p.RaceProps.Animal && p.Faction == null) continue;
                if (map.roofGrid.Roofed(p.Position)) continue;

                // Re-enforce STK job if they got interrupted into something else
                if (p.CurJobDef != STK_DefOf.STK_SeekShelter)
                    AssignShelterJob(p, map);
            }
        }

        /// <summary>
        /// Spawns the drone only when none is playing, so calling it every tick does not stack
        /// copies.
        /// </summary>
        private void EnsureEmissionDrone()
        {
            if (emissionDroneSustainer == null || emissionDroneSustainer.Ended)
                emissionDroneSustainer = STK_DefOf.STK_EmissionDrone.TrySpawnSustainer(SoundInfo.OnCamera());
        }

        private Area FindShelterArea()
        {
            string name = TheZoneMod.Settings.shelterAreaName;
            // The area is matched by its label from the settings among areas assignable as allowed
            // areas; an empty name or no match gives null, and the Apply methods then change
            // nothing.
            if (name.NullOrEmpty()) return null;
            Map map = base.SingleMap;
            if (map == null) return null;
            return map.areaManager.AllAreas.FirstOrDefault(a => a.AssignableAsAllowed() && a.Label == name);
        }

        private Area FindAnimalShelterArea()
        {
            // Same label lookup, using the separate animal area name.
            string name = TheZoneMod.Settings.animalShelterAreaName;
            if (name.NullOrEmpty()) return null;
            Map map = base.SingleMap;
            if (map == null) return null;
            return map.areaManager.AllAreas.FirstOrDefault(a => a.AssignableAsAllowed() && a.Label == name);
        }

        private void ApplyShelterRestriction()
        {
            Area shelterArea = FindShelterArea();
            if (shelterArea == null) return;
            Map map = base.SingleMap;
            if (map == null) return;

            foreach (Pawn p in map.mapPawns.FreeColonists)
            {
                if (p.Dead) continue;
                // A pawn already recorded by an earlier call is not recorded again; keeping the
                // first record preserves the pre-storm area, since a later call would read back
                // the shelter area itself.
                int idx = shelterRestrictedPawns.IndexOf(p);
                if (idx < 0)
                {
                    // A pawn with no restriction is stored as an empty string, which
                    // RestoreShelterRestrictions turns back into no restriction.
                    string original = p.playerSettings.AreaRestrictionInPawnCurrentMap?.Label ?? "";
                    shelterRestrictedPawns.Add(p);
                    shelterOriginalAreaLabels.Add(original);
                }
                p.playerSettings.AreaRestrictionInPawnCurrentMap = shelterArea;
            }
            // Set even when no colonist was changed; the flag drives the periodic re-apply in the
            // tick methods, the restore and the reapply after loading.
            shelterRestrictionApplied = true;
        }

        private void ApplyAnimalShelterRestriction()
        {
            Area shelterArea = FindAnimalShelterArea();
            if (shelterArea == null) return;
            Map map = base.SingleMap;
            if (map == null) return;

            foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
            {
                // Only living player-owned animals whose settings support allowed areas are
                // confined.
                if (p.Dead || !p.RaceProps.Animal) continue;
                if (p.Faction != Faction.OfPlayer) continue;
                if (!p.playerSettings.SupportsAllowedAreas) continue;

                int idx = animalShelterRestrictedPawns.IndexOf(p);
                if (idx < 0)
                {
                    string original = p.playerSettings.AreaRestrictionInPawnCurrentMap?.Label ?? "";
                    animalShelterRestrictedPawns.Add(p);
                    animalShelterOriginalAreaLabels.Add(original);
                }
                p.playerSettings.AreaRestrictionInPawnCurrentMap = shelterArea;
            }
            animalShelterRestrictionApplied = true;
        }

        /// <summary>
        /// Looks each original area up again by label; if it was renamed or deleted the pawn ends
        /// up with no restriction. Dead or null pawns are skipped but the lists are still cleared.
        /// With no map, the lists and flags stay as they are.
        /// </summary>
        private void RestoreShelterRestrictions()
        {
            Map map = base.SingleMap;

            if (shelterRestrictionApplied && map != null)
            {
                for (int i = 0; i < shelterRestrictedPawns.Count; i++)
                {
                    Pawn pawn = shelterRestrictedPawns[i];
                    if (pawn == null || pawn.Dead) continue;
                    string originalLabel = shelterOriginalAreaLabels[i];
                    Area original = null;
                    if (!originalLabel.NullOrEmpty())
                        original = map.areaManager.AllAreas.FirstOrDefault(a => a.AssignableAsAllowed() && a.Label == originalLabel);
                    pawn.playerSettings.AreaRestrictionInPawnCurrentMap = original;
                }
                shelterRestrictedPawns.Clear();
                shelterOriginalAreaLabels.Clear();
                // Clearing the flag stops the periodic re-apply in the tick methods and turns any
                // later call here into a no-op.
                shelterRestrictionApplied = false;
            }

            if (animalShelterRestrictionApplied && map != null)
            {
                for (int i = 0; i < animalShelterRestrictedPawns.Count; i++)
                {
                    Pawn pawn = animalShelterRestrictedPawns[i];
                    if (pawn == null || pawn.Dead) continue;
                    string originalLabel = animalShelterOriginalAreaLabels[i];
                    Area original = null;
                    if (!originalLabel.NullOrEmpty())
                        original = map.areaManager.AllAreas.FirstOrDefault(a => a.AssignableAsAllowed() && a.Label == originalLabel);
                    pawn.playerSettings.AreaRestrictionInPawnCurrentMap = original;
                }
                animalShelterRestrictedPawns.Clear();
                animalShelterOriginalAreaLabels.Clear();
                animalShelterRestrictionApplied = false;
            }
        }

        // --- Sky visual ---
        public override void GameConditionDraw(Map map)
        {
            // Below 0.02 the red edge is not drawn, which covers a sky factor of 0 in the warning
            // phase, the first moments of build-up and the tail of the cooldown.
            if (skyLerpFactor <= 0.02f) return;

            // Build edge cell cache on first draw
            if (_cachedEdgeCells == null)
            {
                // The cells come from the first map drawn and are kept for the life of this
                // condition; they are not saved.
                _cachedEdgeCells = new List<IntVec3>();
                int maxX = map.Size.x - 1, maxZ = map.Size.z - 1;
                for (int x = 0; x <= maxX; x++)
                {
                    _cachedEdgeCells.Add(new IntVec3(x, 0, 0));
                    _cachedEdgeCells.Add(new IntVec3(x, 0, maxZ));
                }
                // z runs from 1 to maxZ - 1 because the x loop already added the corner cells. A
                // 250 by 250 map gives 2 × 250 + 2 × 248 = 996 cells.
                for (int z = 1; z < maxZ; z++)
                {
                    _cachedEdgeCells.Add(new IntVec3(0, 0, z));
                    _cachedEdgeCells.Add(new IntVec3(maxX, 0, z));
                }
            }

            // Deep red barrier at all 4 map walls — scales with skyLerpFactor intensity
            Color wallColor = new Color(1f, 0.18f, 0.03f) * skyLerpFactor;
            // Multiplying the colour by skyLerpFactor scales alpha as well as RGB, so the edge
            // fades along with the sky.
            GenDraw.DrawFieldEdges(_cachedEdgeCells, wallColor, null, null, 2900);
        }

        public override SkyTarget? SkyTarget(Map map)
        {
            // The target is the fixed peak sky; how much of it shows depends only on
            // SkyTargetLerpFactor.
            return PeakEmissionSky;
        }

        public override float SkyTargetLerpFactor(Map map)
        {
            return skyLerpFactor;
        }

        // --- Weather override ---
        // During emission: pin the map to STK_EmissionStorm for the entire emission window.
        // Outside emission: return RainyThunderstorm.
        public override WeatherDef ForcedWeather()
        {
            // GetNamed with false returns null if the def is missing, and no weather is then
            // forced outside the emission.
            WeatherDef stormDef = DefDatabase<WeatherDef>.GetNamed("RainyThunderstorm", false);
            switch (this.currentPhase)
            {
                case EmissionPhase.Warning:  return stormDef;
                case EmissionPhase.Buildup:  return stormDef;
                case EmissionPhase.Emission: return STK_DefOf.STK_EmissionStorm;
                case EmissionPhase.Cooldown: return stormDef;
                default:                     return null;
            }
        }

        public override float MinWindSpeed()
        {
            // Wind is held at 3 or more during build-up and emission; 0 elsewhere sets no minimum.
            return (currentPhase == EmissionPhase.Buildup || currentPhase == EmissionPhase.Emission) ? 3f : 0f;
        }

        // --- Cleanup ---
        public override void End()
        {
            // TickCooldown calls this once the last boundary passes; it clears leftover exposure,
            // since ReduceEmissionExposure may not have brought every pawn to zero.
            emissionDroneSustainer?.End();
            atmosphereSustainer?.End();
            atmosphereSustainer = null;

            // Clear any remaining emission exposure hediffs
            Map map = base.SingleMap;
            if (map != null)
            {
                foreach (Pawn p in map.mapPawns.AllPawnsSpawned.ToList())
                {
                    if (p.Dead) continue;
                    Hediff h = p.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
                    if (h != null) p.health.RemoveHediff(h);
                }
            }

            // Close timer window if still open
            Find.WindowStack?.TryRemove(typeof(Window_EmissionTimer), false);

            // Does nothing if OnEnterCooldown already restored, because that cleared both flags.
            RestoreShelterRestrictions(); // safety net if cooldown ended early
            base.End();
        }

        public override void ExposeData()
        {
            // Sustainers and the edge-cell cache are not saved; the tick and draw methods rebuild
            // them.
            base.ExposeData();
            Scribe_Values.Look(ref currentPhase,         "currentPhase",         EmissionPhase.Warning);
            // These defaults apply only when a key is missing from the save, and they describe
            // phases of exactly one hour (TicksPerHour) each.
            Scribe_Values.Look(ref phaseWarningEnd,      "phaseWarningEnd",      TicksPerHour);
            Scribe_Values.Look(ref phaseBuildupEnd,      "phaseBuildupEnd",      2 * TicksPerHour);
            Scribe_Values.Look(ref phaseEmissionEnd,     "phaseEmissionEnd",     3 * TicksPerHour);
            Scribe_Values.Look(ref phaseCooldownEnd,     "phaseCooldownEnd",     4 * TicksPerHour);
            Scribe_Values.Look(ref skyLerpFactor,        "skyLerpFactor",        0f);
            Scribe_Values.Look(ref nextShakeTick,        "nextShakeTick",        -1);
            Scribe_Values.Look(ref nextAmbientSoundTick, "nextAmbientSoundTick", -1);
            Scribe_Values.Look(ref nextBuildupAmbientTick, "nextBuildupAmbientTick", -1);
            Scribe_Values.Look(ref shelterQueueIndex,    "shelterQueueIndex",    0);
            Scribe_Values.Look(ref fleeQueueIndex,       "fleeQueueIndex",       0);
            // Pawns are saved as references and labels as plain values; each pawn list and its
            // label list must keep the same order for RestoreShelterRestrictions to pair them.
            Scribe_Collections.Look(ref pendingShelterQueue, "pendingShelterQueue", LookMode.Reference);
            Scribe_Collections.Look(ref pendingFleeQueue,    "pendingFleeQueue",    LookMode.Reference);
            Scribe_Values.Look(ref shelterRestrictionApplied,       "shelterRestrictionApplied",       false);
            Scribe_Collections.Look(ref shelterRestrictedPawns,     "shelterRestrictedPawns",     LookMode.Reference);
            Scribe_Collections.Look(ref shelterOriginalAreaLabels,  "shelterOriginalAreaLabels",  LookMode.Value);
            Scribe_Values.Look(ref animalShelterRestrictionApplied,       "animalShelterRestrictionApplied",       false);
            Scribe_Collections.Look(ref animalShelterRestrictedPawns,     "animalShelterRestrictedPawns",     LookMode.Reference);
            Scribe_Collections.Look(ref animalShelterOriginalAreaLabels,  "animalShelterOriginalAreaLabels",  LookMode.Value);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Lists that come back null after loading, such as from a save without these keys,
                // are replaced so later Add and IndexOf calls work.
                if (pendingShelterQueue == null) pendingShelterQueue = new List<Pawn>();
                if (pendingFleeQueue == null) pendingFleeQueue = new List<Pawn>();
                if (shelterRestrictedPawns == null) shelterRestrictedPawns = new List<Pawn>();
                if (shelterOriginalAreaLabels == null) shelterOriginalAreaLabels = new List<string>();
                if (animalShelterRestrictedPawns == null) animalShelterRestrictedPawns = new List<Pawn>();
                if (animalShelterOriginalAreaLabels == null) animalShelterOriginalAreaLabels = new List<string>();

                // Reapply shelter restrictions that were active when saved
                // (unless loaded during cooldown where they should already be restored)
                if (currentPhase != EmissionPhase.Cooldown)
                {
                    // Re-applying after load points pawns back at the shelter areas; recorded
                    // pawns are found by IndexOf, so their original labels are not overwritten.
                    if (shelterRestrictionApplied) ApplyShelterRestriction();
                    if (animalShelterRestrictionApplied) ApplyAnimalShelterRestriction();
                }
                else
                {
                    // Loaded during cooldown — restore as a safety net to clear any stale state.
                    RestoreShelterRestrictions();
                }
            }
        }
    }
}
