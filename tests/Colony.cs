// Test helpers: the repo's mod folder is loaded once through the stand-in host, as the game loads
// it, with a settings file already written; each test then starts a new game with one small map.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimWorld;
using TheZone;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheZone.Tests
{
    public static class Colony
    {
        public static readonly Mod Mod;
        public static readonly float DelayReadAtLoad;
        public static readonly string[] LoadLines;

        static Colony()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
            Host.DataFolder = Path.Combine(Path.GetTempPath(), "TheZoneTests" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(Host.DataFolder, "Config"));
            File.WriteAllText(Host.SettingsFile("modder.TheZone", "TheZoneMod"),
                "<SettingsBlock><firstEmissionDelayDays>20</firstEmissionDelayDays></SettingsBlock>");
            Mod = Host.LoadMod(root);
            DelayReadAtLoad = TheZoneMod.Settings.firstEmissionDelayDays;
            LoadLines = Host.Lines.ToArray();
        }

        /// <summary>A new game with a 30 by 30 home map whose cells 10..14 on both axes are roofed.</summary>
        public static Map New()
        {
            var defaults = new TheZoneModSettings();
            foreach (var field in typeof(TheZoneModSettings).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                field.SetValue(TheZoneMod.Settings, field.GetValue(defaults));
            Host.NewGame();
            Host.Lines.Clear();
            Map map = Host.MakeMap(30, 30);
            foreach (var c in map.AllCells.Where(c => c.x >= 10 && c.x <= 14 && c.z >= 10 && c.z <= 14)) map.roofGrid.SetRoof(c, true);
            return map;
        }

        public static Pawn Spawn(Map map, int x, int z, PawnKindDef kind = null, Faction faction = null) =>
            Host.SpawnPawn(kind ?? VanillaDefs.Colonist, faction, new IntVec3(x, 0, z), map);

        public static Pawn Colonist(Map map, int x, int z) => Spawn(map, x, z, VanillaDefs.Colonist, Faction.OfPlayer);

        public static Faction Visitors()
        {
            var faction = new Faction { def = VanillaDefs.Outlanders, Name = "Outlanders" };
            Find.FactionManager.Add(faction);
            return faction;
        }

        /// <summary>Fires the emission incident on the map, as the scheduler does.</summary>
        public static GameCondition_STKEmission Fire(Map map)
        {
            DefDatabase<IncidentDef>.GetNamed("STK_Emission").Worker.TryExecute(new IncidentParms { target = map });
            return map.gameConditionManager.GetActiveCondition<GameCondition_STKEmission>();
        }

        /// <summary>Ticks until the condition shows the phase, and gives the ticks that took.</summary>
        public static int RunTo(GameCondition_STKEmission cond, string phaseName)
        {
            int ticks = 0;
            while (cond.PhaseName != phaseName && ticks < 20000) { Host.Tick(1); ticks++; }
            Assert.Equal(phaseName, cond.PhaseName);
            return ticks;
        }

        /// <summary>Ticks until the condition has left the map.</summary>
        public static void RunToEnd(Map map)
        {
            for (int i = 0; i < 20000 && map.gameConditionManager.ActiveConditions.Any(); i++) Host.Tick(1);
            Assert.Empty(map.gameConditionManager.ActiveConditions);
        }

        public static float Exposure(Pawn pawn) =>
            pawn.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure)?.Severity ?? 0f;
    }
}
