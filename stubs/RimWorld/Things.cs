// Stands in for the game's API: things, pawns with faction, race, health, hediffs and comps,
// needs and memories, equipment and areas; factions, pawn generation, death, resurrection, lords.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextID = 1;
        public ThingDef def;
        public int thingIDNumber = nextID++;
        private IntVec3 position = IntVec3.Invalid;
        public Map Map { get; private set; }
        public bool Spawned => Map != null;
        public bool Destroyed;
        public bool Discarded;

        public virtual string Label => def?.label ?? def?.defName;
        public override string ToString() => Label;
        public virtual IntVec3 PositionHeld => Position;
        public virtual Map MapHeld => Map;
        public Vector3 DrawPos => Position.ToVector3Shifted();

        public IntVec3 Position
        {
            get => position;
            set
            {
                if (Spawned) Map.thingGrid[Map.CellIndex(position)].Remove(this);
                position = value;
                if (Spawned) Map.thingGrid[Map.CellIndex(position)].Add(this);
            }
        }

        public virtual void SpawnSetup(Map map)
        {
            Map = map;
            map.listerThings.allThings.Add(this);
            map.thingGrid[map.CellIndex(position)].Add(this);
            if (this is Pawn pawn) map.mapPawns.AllPawnsSpawned.Add(pawn);
        }

        public virtual void DeSpawn()
        {
            Map.listerThings.allThings.Remove(this);
            Map.thingGrid[Map.CellIndex(position)].Remove(this);
            if (this is Pawn pawn) Map.mapPawns.AllPawnsSpawned.Remove(pawn);
            Map = null;
        }

        public virtual void Destroy()
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref position, "pos", IntVec3.Invalid);
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextID = Math.Max(nextID, thingIDNumber + 1);
        }
    }

    public class ThingWithComps : Thing { }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
        public Corpse() { def = VanillaDefs.Corpse; }
        public override string Label => "corpse of " + InnerPawn?.Label;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref InnerPawn, "innerPawn");
            if (Scribe.mode == LoadSaveMode.LoadingVars) InnerPawn.Corpse = this;
        }
    }

    public struct DamageInfo { }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public string name;
        private Faction factionInt;
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public Pawn_NeedsTracker needs;
        public Pawn_PlayerSettings playerSettings = new Pawn_PlayerSettings();
        public Pawn_EquipmentTracker equipment;
        public Lord lord;
        public Corpse Corpse;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        internal void MakeTrackers()
        {
            needs = new Pawn_NeedsTracker(this);
            if (RaceProps.Humanlike) equipment = new Pawn_EquipmentTracker();
        }

        public override string Label => name ?? $"{kindDef.label ?? kindDef.defName} {thingIDNumber}";
        public Faction Faction => factionInt;
        public RaceProperties RaceProps => def.race;
        public bool Dead => health.Dead;
        public bool Downed => health.Downed;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike;
        public JobDef CurJobDef => jobs.curJob?.def;
        public override IntVec3 PositionHeld => Spawned || Corpse == null ? Position : Corpse.Position;
        public override Map MapHeld => Spawned || Corpse == null ? Map : Corpse.Map;

        public void SetFaction(Faction newFaction)
        {
            factionInt = newFaction;
            Host.Show($"{Label} joins {newFaction?.Name ?? "no faction"}.");
        }

        public void Tick()
        {
            health.HealthTick();
            if (!Spawned) return;
            jobs.JobTrackerTick();
            if (!Spawned) return;
            needs.mood?.thoughts.memories.MemoriesTick();
        }

        /// <summary>The pawn dies and leaves a corpse where it stood; its hediffs hear of it.</summary>
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            health.dead = true;
            jobs.EndCurrentJob(JobCondition.Incompletable, false);
            lord?.ownedPawns.Remove(this);
            lord = null;
            Host.Show($"{Label} dies{(exactCulprit != null ? " of " + exactCulprit.def.label : "")}.");
            if (Spawned)
            {
                Map map = Map;
                DeSpawn();
                Corpse = new Corpse { InnerPawn = this };
                GenSpawn.Spawn(Corpse, Position, map);
            }
            foreach (var hediff in health.hediffSet.hediffs.ToList()) hediff.Notify_PawnDied(dinfo, exactCulprit);
        }

        public void ExitMap()
        {
            Host.Show($"{Label} leaves the map.");
            jobs.EndCurrentJob(JobCondition.Succeeded, false);
            DeSpawn();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref name, "name");
            Scribe_References.Look(ref factionInt, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars) MakeTrackers();
            health.ExposeData();
            if (needs.mood != null) Scribe_Collections.Look(ref needs.mood.thoughts.memories.Memories, "memories", LookMode.Deep);
            if (equipment != null) Scribe_Deep.Look(ref equipment.primary, "primary");
            string areaLabel = playerSettings.AreaRestrictionInPawnCurrentMap?.Label;
            Scribe_Values.Look(ref areaLabel, "area");
            playerSettings.savedAreaLabel = areaLabel;
        }
    }

    public class Pawn_PlayerSettings
    {
        internal string savedAreaLabel;
        public Area AreaRestrictionInPawnCurrentMap;
        /// <summary>
        /// Fixed true for every pawn in this stub, while the game answers per pawn.
        /// </summary>
        public bool SupportsAllowedAreas => true;
    }

    public class Pawn_EquipmentTracker
    {
        internal ThingWithComps primary;
        public ThingWithComps Primary => primary;

        public void AddEquipment(ThingWithComps newEq)
        {
            if (primary != null) { Log.Error($"Tried to add {newEq} over {primary}."); return; }
            primary = newEq;
        }
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public readonly HediffSet hediffSet = new HediffSet();
        internal bool dead, downed;
        /// <summary>Below 0 a downed pawn only falls; otherwise it dies with this chance.</summary>
        public float overrideDeathOnDownedChance = -1f;

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }
        public bool Dead => dead;
        public bool Downed => downed;

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff)) hediff.PostRemoved();
        }

        /// <summary>The host's way to down a pawn, such as by a wound.</summary>
        public void MakeDowned()
        {
            if (dead || downed) return;
            if (Rand.Chance(overrideDeathOnDownedChance)) { pawn.Kill(null); return; }
            downed = true;
            pawn.jobs.EndCurrentJob(JobCondition.Incompletable, false);
            Host.Show($"{pawn.Label} is downed.");
        }

        /// <summary>
        /// Hediffs are only ticked here and never removed, so one whose severity drops to zero or
        /// below stays. The game removes such hediffs during its health tick.
        /// </summary>
        public void HealthTick()
        {
            foreach (var hediff in hediffSet.hediffs.ToList())
            {
                if (dead) return;
                hediff.Tick();
            }
        }

        internal void ExposeData()
        {
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Values.Look(ref overrideDeathOnDownedChance, "overrideDeathOnDownedChance", -1f);
            var hediffs = hediffSet.hediffs;
            Scribe_Collections.Look(ref hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                foreach (var hediff in hediffs) AddHediff(hediff);
        }
    }

    public class HediffSet
    {
        public readonly List<Hediff> hediffs = new List<Hediff>();
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        private float severity;

        public float Severity
        {
            get => severity;
            // Only the def's maxSeverity is enforced here. The game's setter also clamps to the
            // def's minSeverity.
            set => severity = Math.Min(value, def.maxSeverity);
        }

        public virtual void PostMake() => Severity = def.initialSeverity;
        public virtual void Tick() => ageTicks++;
        public virtual void PostRemoved() { }
        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit) { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref severity, "severity");
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        private void InitializeComps()
        {
            comps = def.comps.Select(props =>
            {
                var comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                return comp;
            }).ToList();
        }

        public override void PostMake()
        {
            base.PostMake();
            InitializeComps();
            foreach (var comp in comps) comp.CompPostMake();
        }

        public override void Tick()
        {
            base.Tick();
            float severityAdjustment = 0f;
            foreach (var comp in comps.ToList()) comp.CompPostTick(ref severityAdjustment);
            if (severityAdjustment != 0f) Severity += severityAdjustment;
        }

        public override void PostRemoved()
        {
            foreach (var comp in comps) comp.CompPostPostRemoved();
        }

        public override void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit)
        {
            foreach (var comp in comps) comp.Notify_PawnDied(dinfo, culprit);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (var comp in comps) comp.CompExposeData();
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public Pawn Pawn => parent.pawn;
        public virtual void CompPostMake() { }
        public virtual void CompPostTick(ref float severityAdjustment) { }
        public virtual void CompPostPostRemoved() { }
        public virtual void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null) { }
        public virtual void CompExposeData() { }
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            var hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.PostMake();
            return hediff;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnGenerationRequest request) => GeneratePawn(request.KindDef, request.Faction);

        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            // The pawn gets only its race, kind, trackers and optional faction. The game also
            // generates a name, age, health and gear, so Label here falls back to the kind and id.
            var pawn = new Pawn { def = kindDef.race, kindDef = kindDef };
            pawn.MakeTrackers();
            if (faction != null) pawn.SetFaction(faction);
            return pawn;
        }
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }
    public enum DevelopmentalStage { Baby, Child, Adult }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;

        /// <summary>The positional form the mod calls; only the kind and faction matter here.</summary>
        public PawnGenerationRequest(PawnKindDef kind, Faction faction, PawnGenerationContext context, PlanetTile tile,
            bool b5, bool b6, bool b7, bool b8, bool b9, float f10, bool b11, bool b12, bool b13, bool b14, bool b15,
            bool b16, bool b17, bool b18, bool b19, float f20, float f21, object o22, float f23, object o24, object o25,
            object o26, object o27, object o28, object o29, object o30, object o31, object o32, object o33, object o34,
            object o35, bool b36, bool b37, bool b38, bool b39, object o40, object o41, object o42, object o43,
            object o44, float f45, DevelopmentalStage stage, object o47, object o48, object o49, bool b50, bool b51,
            bool b52, int i53, int i54, bool b55)
        {
            KindDef = kind;
            Faction = faction;
        }
    }
}

namespace RimWorld.Planet
{
    public struct PlanetTile
    {
        public int tileId;
        public static explicit operator PlanetTile(int tileId) => new PlanetTile { tileId = tileId };
    }
}

namespace RimWorld
{
    public enum FactionRelationKind { Hostile, Neutral, Ally }

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID;
        public string Name;
        private readonly Dictionary<Faction, FactionRelationKind> relations = new Dictionary<Faction, FactionRelationKind>();

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public bool IsPlayer => def.isPlayer;
        public override string ToString() => Name;

        public FactionRelationKind RelationKindWith(Faction other) =>
            relations.TryGetValue(other, out var kind) ? kind
            : def.permanentEnemy || other.def.permanentEnemy ? FactionRelationKind.Hostile : FactionRelationKind.Neutral;

        public bool HostileTo(Faction other) => other != this && RelationKindWith(other) == FactionRelationKind.Hostile;

        public void SetRelationDirect(Faction other, FactionRelationKind kind)
        {
            relations[other] = kind;
            other.relations[this] = kind;
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref Name, "name");
        }
    }

    public class FactionManager : IExposable
    {
        public List<Faction> AllFactions = new List<Faction>();
        public Faction OfPlayer => AllFactions.FirstOrDefault(f => f.IsPlayer);

        public void Add(Faction faction)
        {
            faction.loadID = AllFactions.Count == 0 ? 1 : AllFactions.Max(f => f.loadID) + 1;
            AllFactions.Add(faction);
        }

        public void ExposeData() => Scribe_Collections.Look(ref AllFactions, "factions", LookMode.Deep);
    }

    public class FactionGeneratorParms
    {
        public FactionDef factionDef;
        public FactionGeneratorParms(FactionDef factionDef) { this.factionDef = factionDef; }
    }

    public static class FactionGenerator
    {
        public static Faction NewGeneratedFaction(FactionGeneratorParms parms) =>
            new Faction { def = parms.factionDef, Name = parms.factionDef.label ?? parms.factionDef.defName };
    }

    public class ResurrectionParams
    {
        public bool noLord;
    }

    public static class ResurrectionUtility
    {
        /// <summary>Puts a dead pawn back where its corpse lay.</summary>
        public static bool TryResurrect(Pawn pawn, ResurrectionParams parms = null)
        {
            // The parms argument, noLord included, is never read in this stub. The game uses it to
            // decide what follows the resurrection, such as joining a lord.
            Corpse corpse = pawn.Corpse;
            if (!pawn.Dead || corpse == null || !corpse.Spawned) return false;
            Map map = corpse.Map;
            corpse.Destroy();
            pawn.Corpse = null;
            pawn.health.dead = false;
            pawn.health.downed = false;
            Host.Show($"{pawn.Label} rises from the dead.");
            GenSpawn.Spawn(pawn, corpse.Position, map);
            return true;
        }
    }

    public class Thought_Memory : IExposable
    {
        public ThoughtDef def;
        public int age;
        public float MoodOffset() => def.stages.FirstOrDefault()?.baseMoodEffect ?? 0f;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref age, "age");
        }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;
        public Pawn_NeedsTracker(Pawn pawn) { if (pawn.RaceProps.Humanlike) mood = new Need_Mood(pawn); }
    }

    public class Need_Mood
    {
        public readonly ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class ThoughtHandler
    {
        public readonly MemoryThoughtHandler memories;
        public ThoughtHandler(Pawn pawn) { memories = new MemoryThoughtHandler(pawn); }
    }

    public class MemoryThoughtHandler
    {
        private readonly Pawn pawn;
        public List<Thought_Memory> Memories = new List<Thought_Memory>();
        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>At the def's stack limit the oldest memory of it starts over instead.</summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            var same = Memories.Where(m => m.def == def).ToList();
            if (same.Count >= def.stackLimit) { same.OrderByDescending(m => m.age).First().age = 0; return; }
            var memory = (Thought_Memory)Activator.CreateInstance(def.thoughtClass);
            memory.def = def;
            Memories.Add(memory);
            Host.Show($"{pawn.Label} gains the memory \"{def.stages.FirstOrDefault()?.label ?? def.label}\".");
        }

        public void MemoriesTick()
        {
            foreach (var memory in Memories) memory.age++;
            Memories.RemoveAll(m => m.age >= m.def.durationDays * 60000f);
        }
    }

    public class LordJob_DefendPoint : LordJob
    {
        public IntVec3 point;
        public LordJob_DefendPoint(IntVec3 point) { this.point = point; }
        public override string ToString() => "defend " + point;
    }
}

namespace Verse.AI.Group
{
    public abstract class LordJob { }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public readonly List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob };
            map.lords.Add(lord);
            foreach (var pawn in startingPawns ?? Enumerable.Empty<Pawn>())
            {
                lord.ownedPawns.Add(pawn);
                pawn.lord = lord;
                Host.Show($"{pawn.Label} is set to {lordJob}.");
            }
            return lord;
        }
    }
}
