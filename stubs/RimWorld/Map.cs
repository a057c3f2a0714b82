// Stands in for the game's API: a map grid with standable cells, roofs, things per cell,
// allowed areas, weather, wind and sky, conditions and plain reachability (no path-finding).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public interface IIncidentTarget { }

    public class Map : IExposable, IIncidentTarget
    {
        public int uniqueID;
        public IntVec3 Size;
        public bool IsPlayerHome = true;
        public BiomeDef Biome;
        public bool[] standableGrid;
        public List<Thing>[] thingGrid;
        public MapPawns mapPawns;
        public ListerThings listerThings;
        public RoofGrid roofGrid;
        public AreaManager areaManager;
        public WeatherManager weatherManager;
        public GameConditionManager gameConditionManager;
        public Reachability reachability;
        public readonly List<Lord> lords = new List<Lord>();

        public Map() { }

        public Map(IntVec3 size)
        {
            Size = size;
            Biome = VanillaDefs.TemperateForest;
            MakeGrids();
        }

        private void MakeGrids()
        {
            int n = Size.x * Size.z;
            standableGrid = Enumerable.Repeat(true, n).ToArray();
            thingGrid = Enumerable.Range(0, n).Select(_ => new List<Thing>()).ToArray();
            mapPawns = new MapPawns();
            listerThings = new ListerThings();
            roofGrid = new RoofGrid(this);
            areaManager = new AreaManager();
            weatherManager = new WeatherManager(this);
            gameConditionManager = new GameConditionManager(this);
            reachability = new Reachability(this);
        }

        public int CellIndex(IntVec3 c) => c.z * Size.x + c.x;

        public IEnumerable<IntVec3> AllCells =>
            from z in Enumerable.Range(0, Size.z) from x in Enumerable.Range(0, Size.x) select new IntVec3(x, 0, z);

        public void SetStandable(IntVec3 c, bool standable) => standableGrid[CellIndex(c)] = standable;

        /// <summary>Conditions, then pawns, then weather, wind and sky, then drawing.</summary>
        public void MapTick()
        {
            gameConditionManager.ConditionManagerTick();
            foreach (var pawn in mapPawns.AllPawnsSpawned.ToList())
                if (pawn.Spawned) pawn.Tick();
            weatherManager.WeatherManagerTick();
            GenDraw.edgesDrawn = false;
            foreach (var condition in gameConditionManager.ActiveConditions.ToList()) condition.GameConditionDraw(this);
            if (!GenDraw.edgesDrawn) Host.ShowChange("edges" + uniqueID, "Edge glow: none");
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref IsPlayerHome, "isPlayerHome", true);
            Scribe_Defs.Look(ref Biome, "biome");
            string standable = Scribe.mode == LoadSaveMode.Saving ? string.Concat(standableGrid.Select(b => b ? '1' : '0')) : null;
            string roofs = Scribe.mode == LoadSaveMode.Saving ? string.Concat(roofGrid.roofs.Select(b => b ? '1' : '0')) : null;
            Scribe_Values.Look(ref standable, "standable");
            Scribe_Values.Look(ref roofs, "roofs");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                MakeGrids();
                standableGrid = standable.Select(ch => ch == '1').ToArray();
                roofGrid.roofs = roofs.Select(ch => ch == '1').ToArray();
            }
            Scribe_Collections.Look(ref areaManager.AllAreas, "areas", LookMode.Deep);
            Scribe_Defs.Look(ref weatherManager.curWeather, "weather");
            var things = Scribe.mode == LoadSaveMode.Saving ? listerThings.allThings.ToList() : null;
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            Scribe_Collections.Look(ref gameConditionManager.ActiveConditions, "conditions", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                foreach (var thing in things) thing.SpawnSetup(this);
                foreach (var pawn in mapPawns.AllPawnsSpawned)
                    pawn.playerSettings.AreaRestrictionInPawnCurrentMap =
                        areaManager.AllAreas.FirstOrDefault(a => a.Label == pawn.playerSettings.savedAreaLabel);
                foreach (var condition in gameConditionManager.ActiveConditions) condition.gameConditionManager = gameConditionManager;
            }
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
        public List<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.IsColonist).ToList();
    }

    public enum ThingRequestGroup { Everything, Pawn, Corpse }

    public class ListerThings
    {
        public readonly List<Thing> allThings = new List<Thing>();

        public List<Thing> ThingsInGroup(ThingRequestGroup group) =>
            allThings.Where(t => group == ThingRequestGroup.Everything
                || group == ThingRequestGroup.Pawn && t is Pawn
                || group == ThingRequestGroup.Corpse && t is Corpse).ToList();
    }

    public class RoofGrid
    {
        private readonly Map map;
        public bool[] roofs;
        public RoofGrid(Map map) { this.map = map; roofs = new bool[map.Size.x * map.Size.z]; }
        public bool Roofed(IntVec3 c) => c.InBounds(map) && roofs[map.CellIndex(c)];
        public void SetRoof(IntVec3 c, bool roofed) => roofs[map.CellIndex(c)] = roofed;
    }

    public class AreaManager
    {
        public List<Area> AllAreas = new List<Area>();
    }

    public class Area : IExposable
    {
        private string label;
        private bool assignableAsAllowed = true;
        public Area() { }
        public Area(string label, bool assignableAsAllowed = true) { this.label = label; this.assignableAsAllowed = assignableAsAllowed; }
        public string Label => label;
        public bool AssignableAsAllowed() => assignableAsAllowed;

        public void ExposeData()
        {
            Scribe_Values.Look(ref label, "label");
            Scribe_Values.Look(ref assignableAsAllowed, "assignableAsAllowed", true);
        }
    }

    public enum Danger { None, Some, Deadly }

    public struct TraverseParms
    {
        public Pawn pawn;
        public Danger maxDanger;
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new TraverseParms { pawn = pawn, maxDanger = maxDanger };
    }

    public class Reachability
    {
        private readonly Map map;
        public Reachability(Map map) { this.map = map; }

        /// <summary>No path-finding: any standable cell in bounds counts as reachable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams) => dest.Cell.Standable(map);
    }

    public struct LocalTargetInfo
    {
        private IntVec3 cell;
        public LocalTargetInfo(IntVec3 cell) { this.cell = cell; }
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(cell);
        public IntVec3 Cell => cell;
        public bool IsValid => cell.IsValid;
        public override string ToString() => cell.ToString();
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Cell = cell; Map = map; }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.SpawnSetup(map);
            Host.Show($"Spawned: {thing.Label} at {cell}");
            return thing;
        }
    }

    public static class CellFinder
    {
        internal static IEnumerable<IntVec3> EdgeCells(Map map) =>
            map.AllCells.Where(c => c.x == 0 || c.z == 0 || c.x == map.Size.x - 1 || c.z == map.Size.z - 1);

        /// <summary>
        /// The roadChance argument is ignored in this stub. Every valid edge cell is equally
        /// likely, while the game favours cells on roads by that chance.
        /// </summary>
        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
        {
            var cells = EdgeCells(map).Where(c => validator(c)).ToList();
            result = cells.Count > 0 ? cells.RandomElement() : IntVec3.Invalid;
            return cells.Count > 0;
        }

        /// <summary>A random standable cell within the radius that passes the validator, or the root.</summary>
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius, Predicate<IntVec3> extraValidator = null)
        {
            var cells = GenRadial.RadialPattern.Take(GenRadial.NumCellsInRadius(radius)).Select(o => root + o)
                .Where(c => c.Standable(map) && (extraValidator == null || extraValidator(c))).ToList();
            return cells.Count > 0 ? cells.RandomElement() : root;
        }
    }

    public static class FleckMaker
    {
        /// <summary>
        /// Nothing is spawned and scale is ignored in this stub; only a line naming the def and
        /// location is recorded. The game makes a fleck on the map.
        /// </summary>
        public static void Static(Vector3 loc, Map map, FleckDef def, float scale = 1f) =>
            Host.ShowChange("fleck" + loc, $"Fleck: {def.defName} at {loc}");
    }

    public static class GenDraw
    {
        internal static bool edgesDrawn;
        public static List<IntVec3> lastEdgeCells;
        public static Color lastEdgeColor;

        /// <summary>
        /// Nothing is drawn in this stub. The cells and colour are kept for inspection, and
        /// altOffset, ignoreBorderCells and renderQueue are ignored, while the game renders the
        /// edges with them.
        /// </summary>
        public static void DrawFieldEdges(List<IntVec3> cells, Color color, float? altOffset = null, HashSet<IntVec3> ignoreBorderCells = null, int renderQueue = 2900)
        {
            edgesDrawn = true;
            lastEdgeCells = cells;
            lastEdgeColor = color;
            Host.ShowChange("edges" + Find.CurrentMap?.uniqueID, $"Edge glow: {cells.Count} cells at alpha {color.a:F1}");
        }
    }
}

namespace RimWorld
{
    public static class RCellFinder
    {
        /// <summary>The nearest standable map-edge cell.</summary>
        public static bool TryFindBestExitSpot(Pawn pawn, out IntVec3 spot)
        {
            spot = CellFinder.EdgeCells(pawn.Map).Where(c => c.Standable(pawn.Map))
                .OrderBy(c => Math.Abs(c.x - pawn.Position.x) + Math.Abs(c.z - pawn.Position.z))
                .DefaultIfEmpty(IntVec3.Invalid).First();
            return spot.IsValid;
        }
    }

    public class WeatherEvent { }

    public class WeatherEventHandler
    {
        public readonly List<WeatherEvent> LiveEventsListForReading = new List<WeatherEvent>();
    }

    public struct SkyColorSet
    {
        public Color sky, shadow, overlay;
        public float saturation;
        public SkyColorSet(Color sky, Color shadow, Color overlay, float saturation) { this.sky = sky; this.shadow = shadow; this.overlay = overlay; this.saturation = saturation; }
    }

    public struct SkyTarget
    {
        public float glow;
        public SkyColorSet colors;
        public float lightsourceShineSize, lightsourceShineIntensity;
        public SkyTarget(float glow, SkyColorSet colorSet, float lightsourceShineSize, float lightsourceShineIntensity)
        {
            this.glow = glow; colors = colorSet; this.lightsourceShineSize = lightsourceShineSize; this.lightsourceShineIntensity = lightsourceShineIntensity;
        }
    }

    /// <summary>Weather follows the conditions' ForcedWeather, wind their MinWindSpeed, and the sky
    /// their SkyTarget at the strongest SkyTargetLerpFactor.</summary>
    public class WeatherManager
    {
        private readonly Map map;
        public WeatherDef curWeather;
        public int curWeatherAge;
        public readonly WeatherEventHandler eventHandler = new WeatherEventHandler();
        public float windSpeed = 1f;
        public float skyLerp;
        public SkyTarget? skyTarget;

        public WeatherManager(Map map) { this.map = map; curWeather = DefDatabase<WeatherDef>.GetNamed("Clear"); }

        public void TransitionTo(WeatherDef newWeather)
        {
            curWeather = newWeather;
            curWeatherAge = 0;
            Host.ShowChange("weather" + map.uniqueID, $"Weather: {newWeather.label}");
        }

        public void WeatherManagerTick()
        {
            curWeatherAge++;
            var conditions = map.gameConditionManager.ActiveConditions;
            var forced = conditions.Select(c => c.ForcedWeather()).FirstOrDefault(w => w != null);
            if (forced != null && forced != curWeather) TransitionTo(forced);
            windSpeed = Math.Max(1f, conditions.Select(c => c.MinWindSpeed()).DefaultIfEmpty(0f).Max());
            Host.ShowChange("wind" + map.uniqueID, $"Wind: {windSpeed:F1}");
            var sky = conditions.Where(c => c.SkyTarget(map).HasValue).OrderByDescending(c => c.SkyTargetLerpFactor(map)).FirstOrDefault();
            skyTarget = sky?.SkyTarget(map);
            skyLerp = sky?.SkyTargetLerpFactor(map) ?? 0f;
            Host.ShowChange("sky" + map.uniqueID, skyTarget.HasValue && skyLerp > 0f
                ? $"Sky: {skyLerp:F1} of the way to {skyTarget.Value.colors.sky} (glow {skyTarget.Value.glow:F2})" : "Sky: normal");
        }
    }
}
