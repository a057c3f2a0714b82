/*
 * Gathers the emission event's weather, game condition, health conditions, moods, faction, job and
 * sounds as static fields. After defs load, RimWorld's DefOf mechanism fills each field with the
 * def of the field's type whose name matches the field. Other code, such as the husk-raising
 * utility, reads these fields instead of looking defs up by name.
 */
using RimWorld;
using Verse;

namespace TheZone
{
    [DefOf]
    public static class STK_DefOf
    {
        /// <summary>
        /// Calling this in the static constructor makes RimWorld warn if the class is touched
        /// before defs are loaded, when every field would still be null.
        /// </summary>
        static STK_DefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(STK_DefOf));

        // ═══════════════════════════════════════════════════════════════════════
        // EMISSION - Weather, Game Condition, Hediffs
        // ═══════════════════════════════════════════════════════════════════════

        public static GameConditionDef STK_Emission;
        public static WeatherDef STK_EmissionStorm;
        /// <summary>
        /// Marks bodies caught in the storm. The husk utility raises only corpses that carry it,
        /// and strips it from them afterwards.
        /// </summary>
        public static HediffDef STK_EmissionExposure;
        /// <summary>
        /// Added to each pawn that rises, once its exposure has been removed.
        /// </summary>
        public static HediffDef STK_EmissionHusk;
        public static ThoughtDef STK_EmissionDread;
        public static ThoughtDef STK_SurvivedEmission;
        /// <summary>
        /// If no faction of this def exists when husks rise, one is generated from it on the spot.
        /// </summary>
        public static FactionDef STK_EmissionHusks;
        public static JobDef STK_SeekShelter;

        // ═══════════════════════════════════════════════════════════════════════
        // EMISSION - Sounds
        // ═══════════════════════════════════════════════════════════════════════

        public static SoundDef STK_EmissionDrone;

        public static SoundDef STK_EmissionWarning;

        public static SoundDef STK_EmissionAtmosphere;

        // Emission ambient sounds (1-6)
        public static SoundDef STK_EmissionAmbient1;
        public static SoundDef STK_EmissionAmbient2;
        public static SoundDef STK_EmissionAmbient3;
        public static SoundDef STK_EmissionAmbient4;
        public static SoundDef STK_EmissionAmbient5;
        public static SoundDef STK_EmissionAmbient6;

        // ═══════════════════════════════════════════════════════════════════════
        // HUSK SOUNDS
        // ═══════════════════════════════════════════════════════════════════════

        // Husk ambient sounds (1-12)
        public static SoundDef STK_HuskAmbient1;
        public static SoundDef STK_HuskAmbient2;
        public static SoundDef STK_HuskAmbient3;
        public static SoundDef STK_HuskAmbient4;
        public static SoundDef STK_HuskAmbient5;
        public static SoundDef STK_HuskAmbient6;
        public static SoundDef STK_HuskAmbient7;
        public static SoundDef STK_HuskAmbient8;
        public static SoundDef STK_HuskAmbient9;
        public static SoundDef STK_HuskAmbient10;
        public static SoundDef STK_HuskAmbient11;
        public static SoundDef STK_HuskAmbient12;

        // Husk death sounds (1-8)
        public static SoundDef STK_HuskDeath1;
        public static SoundDef STK_HuskDeath2;
        public static SoundDef STK_HuskDeath3;
        public static SoundDef STK_HuskDeath4;
        public static SoundDef STK_HuskDeath5;
        public static SoundDef STK_HuskDeath6;
        public static SoundDef STK_HuskDeath7;
        public static SoundDef STK_HuskDeath8;
    }
}
