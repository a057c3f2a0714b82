/*
 * Covers the husk hediff in two ways: exposed corpses rising as hostile husks when the cooldown
 * starts, and a husk's sounds and death when it is downed. DeadExposed builds the input for the
 * rising by adding exposure to a pawn and then killing it.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;
using Xunit;

namespace TheZone.Tests
{
    public class HuskTests
    {
        private static Pawn DeadExposed(Map map, int x, int z, PawnKindDef kind)
        {
            Pawn pawn = Colony.Spawn(map, x, z, kind);
            // Exposure is added before Kill, so the dead pawn still carries it.
            pawn.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionExposure, pawn));
            pawn.Kill(null);
            return pawn;
        }

        [Fact]
        public void Exposed_humanlike_corpses_rise_at_cooldown_as_armed_hostile_husks_guarding_their_spot()
        {
            Map map = Colony.New();
            // Seeding the random generator makes the set of corpses that rise repeatable; the test
            // only requires that some, but not all, of the 25 rise.
            Rand.Seed = 1;
            var dead = new List<Pawn>();
            for (int x = 0; x < 25; x++)
            {
                // Each corpse at z = 27 has a knife one cell above it, and every risen husk is
                // expected to hold a knife.
                GenSpawn.Spawn(new ThingWithComps { def = VanillaDefs.Knife }, new IntVec3(x, 0, 28), map);
                dead.Add(DeadExposed(map, x, 27, VanillaDefs.Visitor));
            }
            Pawn animal = DeadExposed(map, 5, 5, VanillaDefs.MuffaloKind);
            Colony.RunTo(Colony.Fire(map), "Emission Passing");

            // The husk faction does not exist in the fresh world, so the first rising logs a
            // warning and creates it, hostile to the player.
            Assert.Contains("[Warning] [The Zone] EmissionHusks faction not found — creating it now.", Host.Lines);
            Faction husks = Assert.Single(Find.FactionManager.AllFactions, f => f.def == STK_DefOf.STK_EmissionHusks);
            Assert.True(husks.HostileTo(Faction.OfPlayer));
            var risen = dead.Where(p => !p.Dead).ToList();
            Assert.InRange(risen.Count, 1, dead.Count - 1);
            Assert.All(risen, p =>
            {
                Assert.Same(husks, p.Faction);
                Assert.True(p.health.hediffSet.HasHediff(STK_DefOf.STK_EmissionHusk));
                Assert.Same(VanillaDefs.Knife, p.equipment.Primary.def);
                // Each husk gets a defend-point lord centred on the cell where it rose.
                Assert.Equal(p.Position, Assert.IsType<LordJob_DefendPoint>(p.lord.LordJob).point);
            });
            // The corpses that stay dead, and the animal, which is not humanlike, all end with no
            // exposure.
            Assert.All(dead.Except(risen).Append(animal), p => Assert.True(p.Dead && Colony.Exposure(p) == 0f));
        }

        [Fact]
        public void A_husk_plays_its_sounds_and_dies_when_downed_and_without_the_hediff_a_pawn_only_falls()
        {
            Map map = Colony.New();
            Pawn husk = Colony.Spawn(map, 20, 20, VanillaDefs.Visitor), other = Colony.Spawn(map, 22, 22, VanillaDefs.Visitor);
            husk.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionHusk, husk));
            // 4500 ticks are enough for at least one ambient sound at the husk's cell.
            Host.Tick(4500);
            Assert.Contains(Host.Lines, l => l.StartsWith("Sound: STK_HuskAmbient") && l.EndsWith("at (20, 0, 20) at volume 1.0"));
            // Being downed with the husk hediff kills the pawn at once and plays the death sound
            // where it fell.
            husk.health.MakeDowned();
            Assert.True(husk.Dead);
            Assert.Contains(Host.Lines, l => l.StartsWith("Sound: STK_HuskDeath") && l.EndsWith("at (20, 0, 20) at volume 1.0"));

            var hediff = HediffMaker.MakeHediff(STK_DefOf.STK_EmissionHusk, other);
            other.health.AddHediff(hediff);
            // When the hediff is added and then removed, downing leaves the pawn alive, so the
            // kill depends on the hediff being present.
            other.health.RemoveHediff(hediff);
            other.health.MakeDowned();
            Assert.True(other.Downed && !other.Dead);
        }
    }
}
