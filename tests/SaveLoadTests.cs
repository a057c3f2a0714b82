/*
 * Saves and reloads games at chosen points of an emission to check that phase progress, shelter
 * areas and the scheduler survive. Reload writes the current game to a file in the host data
 * folder, loads it back and returns the emission condition from the reloaded current map. Because
 * of that, later assertions must look up pawns and areas again. Sheltered builds a colony with
 * Fields and Shelter areas, one colonist restricted to Fields, and the shelter area applied from
 * the warning phase on.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace TheZone.Tests
{
    public class SaveLoadTests
    {
        private static GameCondition_STKEmission Reload(string name)
        {
            string path = Path.Combine(Host.DataFolder, name + ".xml");
            Host.SaveGame(path);
            Host.LoadGame(path);
            return Find.CurrentMap.gameConditionManager.GetActiveCondition<GameCondition_STKEmission>();
        }

        private static (Map, GameCondition_STKEmission) Sheltered()
        {
            Map map = Colony.New();
            map.areaManager.AllAreas.AddRange(new[] { new Area("Fields"), new Area("Shelter") });
            TheZoneMod.Settings.shelterAreaName = "Shelter";
            TheZoneMod.Settings.shelterStartPhase = ShelterRestrictionStart.Warning;
            // Fields sits at index 0, so the later check against AllAreas[0] of the reloaded map
            // finds the same area by position.
            Colony.Colonist(map, 12, 12).playerSettings.AreaRestrictionInPawnCurrentMap = map.areaManager.AllAreas[0];
            return (map, Colony.Fire(map));
        }

        private static string AreaOfColonist() => Find.CurrentMap.mapPawns.FreeColonists.Single().playerSettings.AreaRestrictionInPawnCurrentMap?.Label;

        [Fact]
        public void A_game_saved_mid_emission_keeps_its_phase_and_shelter_areas_and_later_gives_the_own_areas_back()
        {
            var (_, cond) = Sheltered();
            Colony.RunTo(cond, "Emission Incoming");
            Host.Tick(100);
            // The ticks left in the phase are recorded so the reloaded condition can be shown to
            // resume mid-phase instead of restarting it.
            int left = cond.GetCurrentPhaseTicksLeft();

            var loaded = Reload("mid");
            Assert.Equal("Emission Incoming", loaded.PhaseName);
            Assert.Equal(left, loaded.GetCurrentPhaseTicksLeft());
            // The shelter area assigned before saving is still in force after loading.
            Assert.Equal("Shelter", AreaOfColonist());
            Colony.RunTo(loaded, "Emission Passing");
            // The restored area is the Fields instance of the reloaded map, not the one from
            // before the save.
            Assert.Same(Find.CurrentMap.areaManager.AllAreas[0], Find.CurrentMap.mapPawns.FreeColonists.Single().playerSettings.AreaRestrictionInPawnCurrentMap);
        }

        [Fact]
        public void A_game_saved_in_cooldown_has_the_own_areas_after_loading()
        {
            var (_, cond) = Sheltered();
            Colony.RunTo(cond, "Emission Passing");
            Assert.Equal("Emission Passing", Reload("cooldown").PhaseName);
            // Saving after the areas were given back leaves Fields in place after loading.
            Assert.Equal("Fields", AreaOfColonist());
        }

        [Fact]
        public void The_schedule_and_a_husks_decay_deadline_of_two_to_three_days_survive_a_reload()
        {
            Map map = Colony.New();
            Host.Tick(1);
            var scheduler = WorldComponent_EmissionScheduler.Instance;
            scheduler.HasExperiencedFirstEmission = true;
            Pawn husk = Colony.Spawn(map, 20, 20, VanillaDefs.Visitor);
            husk.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionHusk, husk));

            Reload("schedule");
            var loaded = WorldComponent_EmissionScheduler.Instance;
            // A reload builds a new scheduler instance, and the next tick and the first-emission
            // flag are carried over from the save.
            Assert.NotSame(scheduler, loaded);
            Assert.Equal((scheduler.NextEmissionTick, true), (loaded.NextEmissionTick, loaded.HasExperiencedFirstEmission));
            husk = Find.CurrentMap.mapPawns.AllPawnsSpawned.Single();
            // The husk was created just before saving; 119990 ticks later, just under two days, it
            // still lives, and after 60010 more, three days in all, it has died.
            Host.Tick(119990);
            Assert.False(husk.Dead);
            Host.Tick(60010);
            Assert.True(husk.Dead);
            // The death is logged with the pawn's label.
            Assert.Contains($"{husk.Label} dies of emission husk.", Host.Lines);
        }
    }
}
