/*
 * Checks the world component that schedules emissions and the incident that starts them. The
 * scheduler sets its next tick on its first tick, fires an emission when the game reaches that
 * tick, and pushes the tick back when it cannot fire. The incident registers a permanent condition
 * and refuses while one is active.
 */
using RimWorld;
using Verse;
using Xunit;

namespace TheZone.Tests
{
    public class SchedulerTests
    {
        [Fact]
        public void The_first_emission_comes_after_the_delay_and_the_next_at_the_frequency_with_spread()
        {
            Map map = Colony.New();
            TheZoneMod.Settings.firstEmissionDelayDays = 5f;
            // The first tick sets the schedule: 5 days of 60000 ticks counted from tick 1 gives
            // 300001.
            Host.Tick(1);
            var scheduler = WorldComponent_EmissionScheduler.Instance;
            Assert.Same(Find.World.GetComponent<WorldComponent_EmissionScheduler>(), scheduler);
            Assert.Equal(1 + 300000, scheduler.NextEmissionTick);

            // Jumping the clock to one tick before the due tick and then ticking once fires the
            // emission without running through the whole delay.
            Find.TickManager.TicksGame = scheduler.NextEmissionTick - 1;
            Host.Tick(1);
            Assert.True(map.gameConditionManager.ConditionIsActive(STK_DefOf.STK_Emission));
            // The next gap of 672000 to 1248000 ticks is 11.2 to 20.8 days, which is 16 days plus
            // or minus 30 percent.
            Assert.InRange(scheduler.NextEmissionTick - Find.TickManager.TicksGame, 672000, 1248000);
        }

        [Fact]
        public void With_no_home_map_it_retries_a_day_later_and_during_an_emission_two_days_later()
        {
            Map map = Colony.New();
            Host.Tick(1);
            var scheduler = WorldComponent_EmissionScheduler.Instance;
            map.IsPlayerHome = false;
            int due = scheduler.NextEmissionTick;
            Find.TickManager.TicksGame = due - 1;
            Host.Tick(1);
            // With no player home map the emission does not fire, and the due tick moves one day
            // later.
            Assert.Equal(due + 60000, scheduler.NextEmissionTick);
            Assert.Empty(map.gameConditionManager.ActiveConditions);

            map.IsPlayerHome = true;
            due = scheduler.NextEmissionTick;
            Find.TickManager.TicksGame = due - 1;
            Colony.Fire(map);
            Host.Tick(1);
            // With an emission already running on the map, the due tick moves two days later and
            // no second condition starts.
            Assert.Equal(due + 120000, scheduler.NextEmissionTick);
            Assert.Single(map.gameConditionManager.ActiveConditions);
        }

        [Fact]
        public void The_incident_registers_a_permanent_emission_and_refuses_while_one_is_active()
        {
            Map map = Colony.New();
            var worker = DefDatabase<IncidentDef>.GetNamed("STK_Emission").Worker;
            var parms = new IncidentParms { target = map };
            Assert.True(worker.CanFireNow(parms));
            Assert.True(worker.TryExecute(parms));
            var condition = Assert.IsType<GameCondition_STKEmission>(Assert.Single(map.gameConditionManager.ActiveConditions));
            // The condition is registered as permanent, and while it is active the worker refuses
            // to fire again.
            Assert.True(condition.Permanent);
            Assert.False(worker.CanFireNow(parms));
        }
    }
}
