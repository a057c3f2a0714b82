// Stands in for the game's API: cells, the radial pattern, randomness, collections, text,
// logging and the Find/Current lookups, as plain code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
        public override string ToString() => $"({x}, {y}, {z})";
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public static IntVec3 FromString(string s)
        {
            int[] p = s.Trim('(', ')').Split(',').Select(v => int.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new IntVec3(p[0], p[1], p[2]);
        }
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && map.standableGrid[map.CellIndex(c)];
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid[map.CellIndex(c)];
        public static Pawn GetFirstPawn(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Pawn>().FirstOrDefault();
    }

    public static class GenRadial
    {
        private const int MaxRadius = 60;
        /// <summary>Cells within radius 60, nearest first.</summary>
        public static readonly IntVec3[] RadialPattern =
            (from x in Enumerable.Range(-MaxRadius, 2 * MaxRadius + 1)
             from z in Enumerable.Range(-MaxRadius, 2 * MaxRadius + 1)
             where x * x + z * z <= MaxRadius * MaxRadius
             orderby x * x + z * z
             select new IntVec3(x, 0, z)).ToArray();

        public static int NumCellsInRadius(float radius)
        {
            float r2 = radius * radius;
            int n = 0;
            while (n < RadialPattern.Length && RadialPattern[n].x * RadialPattern[n].x + RadialPattern[n].z * RadialPattern[n].z <= r2) n++;
            return n;
        }
    }

    public static class Rand
    {
        private static System.Random random = new System.Random();
        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        /// <summary>The upper bound is exclusive.</summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static float Range(float min, float max) => min + Value * (max - min);
        public static bool Chance(float chance) => Value < chance;
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list[random.Next(list.Count)];
        }
    }

    public static class Gen
    {
        public static IEnumerable<T> YieldSingle<T>(T item) { yield return item; }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static Rect LeftPart(this Rect r, float pct) => new Rect(r.x, r.y, r.width * pct, r.height);
        public static Rect RightPart(this Rect r, float pct) => new Rect(r.x + r.width * (1f - pct), r.y, r.width * pct, r.height);
    }

    public static class Translator
    {
        /// <summary>
        /// Texts that Translate looks up; in this stub Translate returns a plain string, where the
        /// game's returns a TaggedString.
        /// </summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        /// <summary>A key with no text comes back as the key itself.</summary>
        public static string Translate(this string key) => Keyed.TryGetValue(key, out var text) ? text : key;
    }

    public static class Log
    {
        /// <summary>
        /// Log lines go to the host's output here rather than to the game's debug log window.
        /// </summary>
        public static void Message(string text) => Host.Show("[Log] " + text);
        public static void Warning(string text) => Host.Show("[Warning] " + text);
        public static void Error(string text) => Host.Show("[Error] " + text);
    }

    public static class Current
    {
        public static Game Game;
    }

    public class Game : IExposable
    {
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public World World;
        public LetterStack letterStack = new LetterStack();
        /// <summary>
        /// The first map stands in for the current one here; in the game it is whichever map the
        /// player is viewing.
        /// </summary>
        public Map CurrentMap => Maps.FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
            Scribe_Deep.Look(ref World, "world");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
        }
    }

    public class TickManager
    {
        public int TicksGame;

        /// <summary>One game tick: world components, then each map.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (var component in Current.Game.World.components.ToList()) component.WorldComponentTick();
            foreach (var map in Current.Game.Maps.ToList()) map.MapTick();
        }
    }

    public static class Find
    {
        /// <summary>
        /// Static in this stub, so windows outlive a game unless the host clears them; in the game
        /// the window stack belongs to the UI root.
        /// </summary>
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly CameraDriver CameraDriver = new CameraDriver();
        public static TickManager TickManager => Current.Game.tickManager;
        public static World World => Current.Game?.World;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static FactionManager FactionManager => Current.Game.World.factionManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static Map AnyPlayerHomeMap => Current.Game?.Maps.FirstOrDefault(m => m.IsPlayerHome);
    }

    public class CameraDriver
    {
        public readonly CameraShaker shaker = new CameraShaker();
    }

    public class CameraShaker
    {
        public void DoShake(float magnitude, int duration) => Host.Show($"Shake: {magnitude:F0} for {duration} ticks");
    }

    public class LetterDef : Def { }

    public class LetterStack
    {
        public readonly List<string> letters = new List<string>();

        public void ReceiveLetter(string label, string text, LetterDef def)
        {
            // Only the label is kept and a line is printed; the game builds a letter object that
            // the player can open from the letter stack.
            letters.Add(label);
            Host.Show($"Letter ({def.defName}): {label}\n  {text}");
        }
    }
}
