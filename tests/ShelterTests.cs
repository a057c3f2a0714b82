/*
 * Tests how pawns are moved to shelter during an emission and the Harmony patches that keep them
 * there. Visitors and tame animals get the seek-shelter job to a roofed cell, wild animals leave
 * by the map edge, and colonists are left alone. Player pawns can also be given shelter areas,
 * which are replaced by their own areas after the emission. PatchTests covers the redirected job
 * starts, the blocked orbital trader and the limited reachability.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace TheZone.Tests
{
    public class ShelterTests
    {
        [Fact]
        public void Buildup_sends_visitors_and_tame_animals_under_a_roof_and_wild_animals_off_the_map()
        {
            Map map = Colony.New();
            Pawn visitor = Colony.Spawn(map, 20, 20, VanillaDefs.Visitor, Colony.Visitors());
            Pawn tame = Colony.Spawn(map, 5, 20, VanillaDefs.MuffaloKind, Faction.OfPlayer);
            Pawn wild = Colony.Spawn(map, 25, 5, VanillaDefs.MuffaloKind);
            Pawn colonist = Colony.Colonist(map, 22, 22);
            // By the warning phase the visitor and the tame animal each have a shelter job with a
            // roofed target, the wild animal has a job that leaves the map, and the colonist has
            // no job.
            Colony.RunTo(Colony.Fire(map), "Emission Incoming");
            Assert.All(new[] { visitor, tame }, p =>
            {
                Assert.Same(STK_DefOf.STK_SeekShelter, p.CurJobDef);
                Assert.True(map.roofGrid.Roofed(p.jobs.curJob.targetA.Cell));
            });
            Assert.True(wild.jobs.curJob.exitMapOnArrival);
            Assert.Null(colonist.CurJobDef);

            // After 100 more ticks the wild animal is gone from the map, and the visitor stands
            // under a roof with its shelter job finished.
            Host.Tick(100);
            Assert.False(wild.Spawned);
            Assert.True(map.roofGrid.Roofed(visitor.Position));
            Assert.Null(visitor.CurJobDef);
        }

        [Fact]
        public void During_the_emission_a_newly_arrived_visitor_is_sent_to_shelter_and_with_no_roof_to_the_edge()
        {
            Map map = Colony.New();
            var cond = Colony.Fire(map);
            Colony.RunTo(cond, "Emission Active");
            Pawn visitor = Colony.Spawn(map, 25, 25, VanillaDefs.Visitor, Colony.Visitors());
            // A visitor that spawns mid-emission gets the shelter job within 10 ticks, without any
            // job start from the test.
            Host.Tick(10);
            Assert.Same(STK_DefOf.STK_SeekShelter, visitor.CurJobDef);

            // With every roof removed there is no shelter cell, so the late visitor is sent to the
            // edge cell straight below it, three cells away.
            foreach (var c in map.AllCells) map.roofGrid.SetRoof(c, false);
            Pawn late = Colony.Spawn(map, 15, 3, VanillaDefs.Visitor, visitor.Faction);
            Host.Tick(10);
            Assert.Equal(new IntVec3(15, 0, 0), late.jobs.curJob.targetA.Cell);
        }

        [Fact]
        public void A_visitor_still_on_its_way_when_the_emission_passes_is_released_under_the_roof()
        {
            Map map = Colony.New();
            var cond = Colony.Fire(map);
            Colony.RunTo(cond, "Emission Active");
            // The visitor appears 12 ticks before the active phase ends, so it is still walking
            // when the cooldown begins.
            Host.Tick(cond.GetCurrentPhaseTicksLeft() - 12);
            Pawn visitor = Colony.Spawn(map, 29, 29, VanillaDefs.Visitor, Colony.Visitors());
            Colony.RunTo(cond, "Emission Passing");
            Assert.Same(STK_DefOf.STK_SeekShelter, visitor.CurJobDef);
            Colony.RunToEnd(map);
            // When the condition ends, the visitor is under a roof and its shelter job has ended.
            Assert.True(map.roofGrid.Roofed(visitor.Position));
            Assert.Null(visitor.CurJobDef);
        }

        [Fact]
        public void The_seek_shelter_driver_walks_to_its_cell_and_keeps_waiting_under_the_roof()
        {
            Map map = Colony.New();
            Pawn visitor = Colony.Spawn(map, 20, 12, VanillaDefs.Visitor, Colony.Visitors());
            // The job is started by hand, outside any emission, to test the driver on its own.
            visitor.jobs.StartJob(JobMaker.MakeJob(STK_DefOf.STK_SeekShelter, new IntVec3(13, 0, 12)));
            // Seven ticks bring the visitor from (20, 12) to the target (13, 12).
            Host.Tick(7);
            Assert.Equal(new IntVec3(13, 0, 12), visitor.Position);
            // The job does not end by itself after arrival; 400 ticks later the visitor is still
            // waiting on the roofed cell.
            Host.Tick(400);
            Assert.Same(STK_DefOf.STK_SeekShelter, visitor.CurJobDef);
            Assert.True(map.roofGrid.Roofed(visitor.Position));
        }

        [Fact]
        public void Shelter_areas_apply_at_the_chosen_phase_and_the_own_areas_come_back_by_label()
        {
            Map map = Colony.New();
            var areas = map.areaManager.AllAreas;
            areas.AddRange(new[] { new Area("Fields"), new Area("Shelter"), new Area("Barn") });
            TheZoneMod.Settings.shelterAreaName = "Shelter";
            TheZoneMod.Settings.animalShelterAreaName = "Barn";
            // With the start phase set to Emission, areas change at the active phase, not at the
            // warning phase.
            TheZoneMod.Settings.shelterStartPhase = ShelterRestrictionStart.Emission;
            Pawn worker = Colony.Colonist(map, 12, 12), idle = Colony.Colonist(map, 13, 13);
            Pawn cow = Colony.Spawn(map, 11, 11, VanillaDefs.MuffaloKind, Faction.OfPlayer);
            worker.playerSettings.AreaRestrictionInPawnCurrentMap = areas[0];
            var cond = Colony.Fire(map);

            Colony.RunTo(cond, "Emission Incoming");
            Assert.Same(areas[0], worker.playerSettings.AreaRestrictionInPawnCurrentMap);
            Colony.RunTo(cond, "Emission Active");
            // Colonists get the shelter area whether or not they had an area before, and the tame
            // animal gets the animal area.
            Assert.Equal(new[] { "Shelter", "Shelter", "Barn" },
                new[] { worker, idle, cow }.Select(p => p.playerSettings.AreaRestrictionInPawnCurrentMap?.Label));

            // Replacing the Fields entry with a new area of the same label shows that own areas
            // are given back by label, not by reference.
            areas[0] = new Area("Fields");
            Colony.RunTo(cond, "Emission Passing");
            Assert.Same(areas[0], worker.playerSettings.AreaRestrictionInPawnCurrentMap);
            // Pawns that had no area before get none back.
            Assert.Null(idle.playerSettings.AreaRestrictionInPawnCurrentMap);
            Assert.Null(cow.playerSettings.AreaRestrictionInPawnCurrentMap);
        }

        [Fact]
        public void An_empty_or_unknown_shelter_area_name_changes_no_area()
        {
            Map map = Colony.New();
            var fields = new Area("Fields");
            map.areaManager.AllAreas.Add(fields);
            // The animal area names no existing area and the test leaves the human shelter name
            // unset, so neither pawn's Fields area is touched.
            TheZoneMod.Settings.animalShelterAreaName = "Nowhere";
            TheZoneMod.Settings.shelterStartPhase = ShelterRestrictionStart.Warning;
            Pawn colonist = Colony.Colonist(map, 12, 12), cow = Colony.Spawn(map, 11, 11, VanillaDefs.MuffaloKind, Faction.OfPlayer);
            colonist.playerSettings.AreaRestrictionInPawnCurrentMap = cow.playerSettings.AreaRestrictionInPawnCurrentMap = fields;
            Colony.RunTo(Colony.Fire(map), "Emission Active");
            Assert.Same(fields, colonist.playerSettings.AreaRestrictionInPawnCurrentMap);
            Assert.Same(fields, cow.playerSettings.AreaRestrictionInPawnCurrentMap);
        }
    }

    public class PatchTests
    {
        /// <summary>
        /// Builds a plain goto job to a cell, used to trigger the patched job start.
        /// </summary>
        private static Job Goto(int x, int z) => JobMaker.MakeJob(JobDefOf.Goto, new IntVec3(x, 0, z));

        [Fact]
        public void No_orbital_trader_can_arrive_during_an_emission()
        {
            Map map = Colony.New();
            var trader = new IncidentWorker_OrbitalTraderArrival();
            var parms = new IncidentParms { target = map };
            // The trader can arrive before the emission but not while it is active.
            Assert.True(trader.CanFireNow(parms));
            Colony.Fire(map);
            Assert.False(trader.CanFireNow(parms));
        }

        [Fact]
        public void While_sheltering_job_starts_of_unroofed_non_colonists_are_redirected()
        {
            Map map = Colony.New();
            var visitors = Colony.Visitors();
            var cond = Colony.Fire(map);
            Pawn early = Colony.Spawn(map, 20, 20, VanillaDefs.Visitor, visitors);
            // Before the warning phase, a visitor's goto starts unchanged.
            early.jobs.StartJob(Goto(28, 28));
            Assert.Same(JobDefOf.Goto, early.CurJobDef);

            Colony.RunTo(cond, "Emission Incoming");
            Pawn visitor = Colony.Spawn(map, 20, 25, VanillaDefs.Visitor, visitors), roofed = Colony.Spawn(map, 12, 12, VanillaDefs.Visitor, visitors);
            Pawn wild = Colony.Spawn(map, 25, 25, VanillaDefs.MuffaloKind), colonist = Colony.Colonist(map, 22, 22);
            // Each pawn starts the same goto to an open cell during the warning phase.
            foreach (var pawn in new[] { visitor, roofed, wild, colonist }) pawn.jobs.StartJob(Goto(28, 28));
            // The unroofed visitor's job is swapped for the shelter job and the wild animal's for
            // leaving the map, while the roofed visitor and the colonist keep their goto target.
            Assert.Same(STK_DefOf.STK_SeekShelter, visitor.CurJobDef);
            Assert.True(wild.jobs.curJob.exitMapOnArrival);
            Assert.Equal(new IntVec3(28, 0, 28), roofed.jobs.curJob.targetA.Cell);
            Assert.Equal(new IntVec3(28, 0, 28), colonist.jobs.curJob.targetA.Cell);
            colonist.jobs.StartJob(Goto(22, 22));
            Assert.Equal(new IntVec3(28, 0, 28), colonist.jobs.curJob.targetA.Cell);
        }

        [Fact]
        public void While_sheltering_roofed_non_colonists_can_reach_only_roofed_cells()
        {
            Map map = Colony.New();
            var visitors = Colony.Visitors();
            Pawn sheltered = Colony.Spawn(map, 12, 12, VanillaDefs.Visitor, visitors), outside = Colony.Spawn(map, 20, 20, VanillaDefs.Visitor, visitors);
            Pawn colonist = Colony.Colonist(map, 13, 13);
            IntVec3 open = new IntVec3(25, 0, 25), roof = new IntVec3(14, 0, 14);
            Assert.True(sheltered.CanReach(open, PathEndMode.OnCell, Danger.Deadly));
            var cond = Colony.Fire(map);
            Colony.RunTo(cond, "Emission Incoming");
            // During the warning phase, a visitor under a roof can reach roofed cells but not the
            // open one, which keeps it from walking back out.
            Assert.False(sheltered.CanReach(open, PathEndMode.OnCell, Danger.Deadly));
            Assert.True(sheltered.CanReach(roof, PathEndMode.OnCell, Danger.Deadly));
            // Colonists and the unroofed visitor can still reach the open cell.
            Assert.True(colonist.CanReach(open, PathEndMode.OnCell, Danger.Deadly));
            Assert.True(outside.CanReach(open, PathEndMode.OnCell, Danger.Deadly));
            Colony.RunTo(cond, "Emission Passing");
            // Once the cooldown starts, the limit is lifted.
            Assert.True(sheltered.CanReach(open, PathEndMode.OnCell, Danger.Deadly));
        }
    }
}
