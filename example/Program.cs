// The example host: does the game's part through the stand-in. It loads the repo's mod folder,
// starts a colony and ticks it until the first emission has begun and ended, printing what the
// player would see. "settings" opens the mod's settings page instead and applies the clicks
// ("click:TEXT") and slides ("slide:LABEL=VALUE") given after it, then writes the settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using TheZone;
using Verse;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
Host.DataFolder = Path.Combine(root, "HostData");
Host.Shown += Console.WriteLine;
Rand.Seed = 3;
Mod mod = Host.LoadMod(root);

Host.NewGame();
var visitors = new Faction { def = VanillaDefs.Outlanders, Name = "Outlanders" };
Find.FactionManager.Add(visitors);
Map map = Host.MakeMap(40, 40);
// A roofed room with walls and a door on its south side; the rest is open ground.
foreach (var c in map.AllCells.Where(c => c.x >= 10 && c.x <= 18 && c.z >= 10 && c.z <= 18))
{
    map.roofGrid.SetRoof(c, true);
    if ((c.x == 10 || c.x == 18 || c.z == 10 || c.z == 18) && c != new IntVec3(14, 0, 10)) map.SetStandable(c, false);
}
map.areaManager.AllAreas.Add(new Area("Home"));
map.areaManager.AllAreas.Add(new Area("Shelter"));
map.areaManager.AllAreas.Add(new Area("Fields"));
var pawns = new List<Pawn>
{
    Host.SpawnPawn(VanillaDefs.Colonist, Faction.OfPlayer, new IntVec3(13, 0, 14), map, "Ana"),
    Host.SpawnPawn(VanillaDefs.Colonist, Faction.OfPlayer, new IntVec3(30, 0, 30), map, "Ben"),
    Host.SpawnPawn(VanillaDefs.Visitor, visitors, new IntVec3(22, 0, 4), map, "Visitor Cass"),
    Host.SpawnPawn(VanillaDefs.MuffaloKind, Faction.OfPlayer, new IntVec3(5, 0, 25), map, "Tame muffalo"),
    Host.SpawnPawn(VanillaDefs.MuffaloKind, null, new IntVec3(25, 0, 35), map, "Wild muffalo"),
};
pawns[1].playerSettings.AreaRestrictionInPawnCurrentMap = map.areaManager.AllAreas[2];
// A stranger who died out in the open, exposed.
Pawn stranger = Host.SpawnPawn(VanillaDefs.Visitor, visitors, new IntVec3(32, 0, 12), map, "Stranger");
stranger.equipment.AddEquipment(new ThingWithComps { def = VanillaDefs.Knife });
stranger.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionExposure, stranger));
stranger.Kill(null);
pawns.Add(stranger);

if (args.FirstOrDefault() == "settings")
{
    var page = new Dialog_ModSettings(mod);
    Find.WindowStack.Add(page);
    foreach (string arg in args.Skip(1))
    {
        bool done = arg.StartsWith("click:") ? Find.WindowStack.Click(arg.Substring(6))
            : arg.StartsWith("slide:") && Find.WindowStack.Slide(arg.Substring(6, arg.LastIndexOf('=') - 6),
                float.Parse(arg.Substring(arg.LastIndexOf('=') + 1), CultureInfo.InvariantCulture));
        Console.WriteLine($"{arg}: {(done ? "done" : "not found")}");
    }
    Console.WriteLine("Page after:\n  " + string.Join("\n  ", page.DrawText()));
    page.Close();
    Console.WriteLine("Settings written to " + Host.SettingsFile(mod.Content.PackageId, mod.GetType().Name));
    return;
}

// Ticks until the first emission has begun and ended, showing the timer window each game hour and
// at each phase change.
bool begun = false;
string lastPhase = null;
while (true)
{
    Host.Tick(1);
    var emission = map.gameConditionManager.GetActiveCondition<GameCondition_STKEmission>();
    if (emission == null) { if (begun) break; continue; }
    begun = true;
    var timer = Find.WindowStack.Windows.OfType<Window_EmissionTimer>().FirstOrDefault();
    if (timer != null && (emission.PhaseName != lastPhase || emission.TicksPassed % 2500 == 0))
        Console.WriteLine($"[Timer, day {Find.TickManager.TicksGame / 60000f:F2}] " + string.Join(" | ", timer.DrawText()));
    lastPhase = emission.PhaseName;
}

Console.WriteLine("\nAfter the emission:");
foreach (var pawn in pawns.Concat(map.mapPawns.AllPawnsSpawned).Distinct())
{
    string place = pawn.Spawned ? $"{pawn.Position}{(map.roofGrid.Roofed(pawn.Position) ? " roofed" : " in the open")}"
        : pawn.Dead ? "dead" : "off the map";
    float exposure = pawn.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure)?.Severity ?? 0f;
    string memories = string.Join(", ", pawn.needs?.mood?.thoughts.memories.Memories.Select(m => m.def.defName) ?? new string[0]);
    string husk = pawn.health.hediffSet.HasHediff(STK_DefOf.STK_EmissionHusk) ? $", husk of {pawn.Faction}, {pawn.lord?.LordJob}, armed with {pawn.equipment?.Primary}" : "";
    Console.WriteLine($"  {pawn.Label}: {place}, job {pawn.CurJobDef?.defName ?? "none"}, exposure {exposure:F2}, memories [{memories}], area {pawn.playerSettings.AreaRestrictionInPawnCurrentMap?.Label ?? "none"}{husk}");
}
