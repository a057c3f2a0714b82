// Stands in for the game's API: game conditions and their manager, incidents, the world and its
// components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;

namespace RimWorld
{
    public class GameCondition : IExposable
    {
        public GameConditionManager gameConditionManager;
        public GameConditionDef def;
        public int startTick;
        private int duration = -1;
        private bool permanent;

        public bool Permanent { get => permanent; set => permanent = value; }
        public int Duration { get => duration; set => duration = value; }
        public int TicksPassed => Find.TickManager.TicksGame - startTick;
        public bool Expired => !Permanent && TicksPassed > Duration;
        public Map SingleMap => gameConditionManager?.ownerMap;

        public virtual void Init() { }
        public virtual void GameConditionTick() { }
        public virtual void GameConditionDraw(Map map) { }
        public virtual SkyTarget? SkyTarget(Map map) => null;
        public virtual float SkyTargetLerpFactor(Map map) => 0f;
        public virtual WeatherDef ForcedWeather() => null;
        public virtual float MinWindSpeed() => 0f;

        public virtual void End()
        {
            gameConditionManager.ActiveConditions.Remove(this);
            Host.Show($"Condition ended: {def.label}");
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref startTick, "startTick");
            Scribe_Values.Look(ref duration, "duration", -1);
            Scribe_Values.Look(ref permanent, "permanent");
        }
    }

    public class GameConditionManager
    {
        public readonly Map ownerMap;
        public List<GameCondition> ActiveConditions = new List<GameCondition>();

        public GameConditionManager(Map map) { ownerMap = map; }

        public void RegisterCondition(GameCondition cond)
        {
            ActiveConditions.Add(cond);
            cond.gameConditionManager = this;
            cond.startTick = Find.TickManager.TicksGame;
            Host.Show($"Condition started: {cond.def.label}");
            cond.Init();
        }

        public bool ConditionIsActive(GameConditionDef def) => ActiveConditions.Any(c => c.def == def);
        public T GetActiveCondition<T>() where T : GameCondition => ActiveConditions.OfType<T>().FirstOrDefault();

        /// <summary>Each condition ticks; one that has run its duration ends.</summary>
        public void ConditionManagerTick()
        {
            foreach (var cond in ActiveConditions.ToList())
            {
                if (!ActiveConditions.Contains(cond)) continue;
                cond.GameConditionTick();
                if (cond.Expired && ActiveConditions.Contains(cond)) cond.End();
            }
        }
    }

    public static class GameConditionMaker
    {
        /// <summary>
        /// Only the class, def and duration are set here, so startTick stays 0 until
        /// RegisterCondition sets it; the game's maker already sets it to the current tick when it
        /// makes the condition.
        /// </summary>
        public static GameCondition MakeCondition(GameConditionDef def, int duration = -1)
        {
            var cond = (GameCondition)Activator.CreateInstance(def.conditionClass);
            cond.def = def;
            cond.Duration = duration;
            return cond;
        }
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
    }

    public class IncidentWorker
    {
        public IncidentDef def;
        /// <summary>
        /// Only the subclass's own check runs in this stub; the game's CanFireNow first checks the
        /// def's own limits, such as its refire delay, before it calls CanFireNowSub.
        /// </summary>
        public bool CanFireNow(IncidentParms parms) => CanFireNowSub(parms);
        protected virtual bool CanFireNowSub(IncidentParms parms) => true;
        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;

        public bool TryExecute(IncidentParms parms)
        {
            bool done = TryExecuteWorker(parms);
            Host.Show($"Incident {def?.defName ?? GetType().Name}: {(done ? "fired" : "did not fire")}");
            return done;
        }
    }

    public class IncidentWorker_OrbitalTraderArrival : IncidentWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool CanFireNowSub(IncidentParms parms) => true;
    }
}

namespace RimWorld.Planet
{
    public class World : IExposable
    {
        public List<WorldComponent> components = new List<WorldComponent>();
        public FactionManager factionManager = new FactionManager();

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Makes each WorldComponent subclass that the world does not have yet.</summary>
        internal void FillComponents()
        {
            foreach (var type in Host.AllTypes.Where(t => t.IsSubclassOf(typeof(WorldComponent)) && !t.IsAbstract))
                if (!components.Any(c => c.GetType() == type)) components.Add((WorldComponent)Activator.CreateInstance(type, this));
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars) FillComponents();
        }
    }

    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void WorldComponentTick() { }
        public virtual void ExposeData() { }
    }
}
