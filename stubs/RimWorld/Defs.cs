// Stands in for the game's API: defs, the def database and [DefOf] binding, plus the few
// vanilla defs that the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        public static IEnumerable<T> AllDefs => GenDefDatabase.OfType(typeof(T)).Values.Cast<T>();

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var def = (T)GenDefDatabase.GetDef(typeof(T), defName);
            if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>Every def by its exact type and name, filled by the host's loader.</summary>
    public static class GenDefDatabase
    {
        private static readonly Dictionary<Type, Dictionary<string, Def>> defs = new Dictionary<Type, Dictionary<string, Def>>();

        public static Dictionary<string, Def> OfType(Type type)
        {
            if (!defs.TryGetValue(type, out var byName)) defs[type] = byName = new Dictionary<string, Def>();
            return byName;
        }

        public static Def GetDef(Type type, string defName) => OfType(type).TryGetValue(defName, out var def) ? def : null;

        public static T Add<T>(T def) where T : Def { OfType(def.GetType())[def.defName] = def; return def; }
    }

    public class ThingDef : Def
    {
        public RaceProperties race;
        public bool isMeleeWeapon, isRangedWeapon;
        /// <summary>
        /// Plain flags set on the def in this stub; the game works both out from the def's weapon
        /// data and attack verbs.
        /// </summary>
        public bool IsMeleeWeapon => isMeleeWeapon;
        public bool IsRangedWeapon => isRangedWeapon;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public bool Humanlike => humanlike;
        /// <summary>
        /// Any race that is not humanlike counts as an animal in this stub; the game's check also
        /// leaves out mechanoids.
        /// </summary>
        public bool Animal => !humanlike;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class FleckDef : Def { }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(HediffWithComps);
        public float maxSeverity = float.MaxValue;
        public float initialSeverity = 0.5f;
        public bool isBad = true;
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class SoundDef : Def
    {
        public bool sustain;
        public List<SubSoundDef> subSounds = new List<SubSoundDef>();
    }

    public class SubSoundDef
    {
        public List<AudioGrain> grains = new List<AudioGrain>();
    }

    public abstract class AudioGrain { }

    public class AudioGrain_Clip : AudioGrain
    {
        public string clipPath;
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOfAttribute : Attribute { }

    public static class DefOfHelper
    {
        internal static bool bindingNow, bound;

        /// <summary>Warns when a [DefOf] class is touched before its fields are filled.</summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!bindingNow && !bound) Log.Warning($"Tried to use an uninitialized DefOf of type {defOf.Name}.");
        }

        /// <summary>Fills each [DefOf] field with the def of its type named like the field.</summary>
        internal static void BindDefOfs(IEnumerable<Type> types)
        {
            bindingNow = true;
            foreach (var type in types.Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
                foreach (var field in type.GetFields().Where(f => f.IsStatic && typeof(Def).IsAssignableFrom(f.FieldType)))
                {
                    var def = GenDefDatabase.GetDef(field.FieldType, field.Name);
                    if (def == null) Log.Error($"Failed to find {field.FieldType.Name} named {field.Name} for {type.Name}.");
                    else field.SetValue(null, def);
                }
            bindingNow = false;
            bound = true;
        }
    }

    public class GameConditionDef : Def
    {
        public Type conditionClass = typeof(GameCondition);
    }

    public class WeatherDef : Def { }

    public class ThoughtDef : Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public float durationDays = 1f;
        public int stackLimit = 1;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
    }

    public class ThoughtStage
    {
        public string label;
        public string description;
        public float baseMoodEffect;
    }

    public class FactionDef : Def
    {
        public bool hidden;
        public bool permanentEnemy;
        public bool isPlayer;
    }

    public class BiomeDef : Def
    {
        /// <summary>
        /// A plain list of pawn kinds here; in the game wildAnimals holds records with a
        /// commonality for each kind, so the XML that fills it has another shape.
        /// </summary>
        public List<PawnKindDef> wildAnimals = new List<PawnKindDef>();
        public IEnumerable<PawnKindDef> AllWildAnimals => wildAnimals;
    }

    public class IncidentDef : Def
    {
        public Type workerClass = typeof(IncidentWorker);
        public List<string> targetTags = new List<string>();
        public float baseChance;
        private IncidentWorker worker;

        public IncidentWorker Worker
        {
            get
            {
                if (worker == null) { worker = (IncidentWorker)Activator.CreateInstance(workerClass); worker.def = this; }
                return worker;
            }
        }
    }

    [DefOf] public static class JobDefOf { public static JobDef Goto; }
    [DefOf] public static class LetterDefOf { public static LetterDef NeutralEvent, PositiveEvent; }
    [DefOf] public static class FleckDefOf { public static FleckDef ExplosionFlash; }

    /// <summary>The game's own defs that the mod and the host name, made in code.</summary>
    public static class VanillaDefs
    {
        public static ThingDef Human, Muffalo, Knife, Corpse;
        public static PawnKindDef Colonist, Visitor, MuffaloKind;
        public static BiomeDef TemperateForest;
        public static FactionDef PlayerColony, Outlanders;

        /// <summary>
        /// The game reads these defs from its own XML; here they are built in code, and only the
        /// fields that the mod and host read are set.
        /// </summary>
        internal static void Make()
        {
            GenDefDatabase.Add(new JobDef { defName = "Goto", driverClass = typeof(Verse.AI.JobDriver_Goto), reportString = "going." });
            GenDefDatabase.Add(new LetterDef { defName = "NeutralEvent" });
            GenDefDatabase.Add(new LetterDef { defName = "PositiveEvent" });
            GenDefDatabase.Add(new WeatherDef { defName = "Clear", label = "clear" });
            GenDefDatabase.Add(new WeatherDef { defName = "RainyThunderstorm", label = "thunderstorm" });
            GenDefDatabase.Add(new FleckDef { defName = "ExplosionFlash" });
            Human = GenDefDatabase.Add(new ThingDef { defName = "Human", race = new RaceProperties { humanlike = true } });
            Muffalo = GenDefDatabase.Add(new ThingDef { defName = "Muffalo", race = new RaceProperties() });
            Corpse = GenDefDatabase.Add(new ThingDef { defName = "Corpse" });
            Knife = GenDefDatabase.Add(new ThingDef { defName = "MeleeWeapon_Knife", label = "knife", isMeleeWeapon = true });
            Colonist = GenDefDatabase.Add(new PawnKindDef { defName = "Colonist", race = Human });
            Visitor = GenDefDatabase.Add(new PawnKindDef { defName = "Villager", race = Human });
            MuffaloKind = GenDefDatabase.Add(new PawnKindDef { defName = "Muffalo", label = "muffalo", race = Muffalo });
            PlayerColony = GenDefDatabase.Add(new FactionDef { defName = "PlayerColony", label = "colony", isPlayer = true });
            Outlanders = GenDefDatabase.Add(new FactionDef { defName = "OutlanderCivil", label = "outlanders" });
            TemperateForest = GenDefDatabase.Add(new BiomeDef { defName = "TemperateForest", wildAnimals = { MuffaloKind } });
        }
    }
}
