/*
 * Drives whole emission cycles on a fresh test colony through the Colony and Host helpers,
 * checking what the player sees and hears at each phase. Colony.Fire starts the condition,
 * Colony.RunTo advances the game until the named phase is reached, and Host.Lines collects the
 * logged sounds, sustainers and camera shakes that the assertions search. Settings and the
 * scheduler singleton are changed directly, so each test sets the state it depends on before
 * calling Fire.
 */
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace TheZone.Tests
{
    public class CycleTests
    {
        [Fact]
        public void The_first_emission_runs_four_phases_with_its_dialog_sounds_memories_letter_and_end()
        {
            // The two colonists differ only in position: (12, 12) is expected to count as
            // sheltered and (25, 25) not, which is what later separates the survival memory.
            Map map = Colony.New();
            Pawn inside = Colony.Colonist(map, 12, 12), outside = Colony.Colonist(map, 25, 25);
            var cond = Colony.Fire(map);
            // Firing the first emission sets this flag, so any later emission in the same game
            // takes the letter path tested below.
            Assert.True(WorldComponent_EmissionScheduler.Instance.HasExperiencedFirstEmission);
            var dialog = Assert.Single(Find.WindowStack.Windows.OfType<Dialog_MessageBox>());
            Assert.Contains("STK_FirstContactTitle".Translate(), dialog.title);
            foreach (string shown in new[] { "<i>It is defending itself.</i>", "<b>Your colony is now subject to deadly Zone emissions</b>",
                "<color=#ff4a1a>You must react fast</color>", "<i>Ally and enemy alike respect the indifference of The Zone.</i>",
                "<b>MOD OPTIONS</b>", "<i>Tip:</i>" })
                Assert.Contains(shown, dialog.text);
            // On the first emission the dialog stands in for the warning letter, so the letter
            // stack stays empty.
            Assert.Empty(Find.LetterStack.letters);

            // RunTo must return a value between 625 and 2499 for the first two phases, while the
            // active phase is pinned at exactly 2500.
            Assert.InRange(Colony.RunTo(cond, "Emission Incoming"), 625, 2499);
            Assert.Contains("Sustainer started: STK_EmissionAtmosphere", Host.Lines);
            Assert.Contains("Sound: STK_EmissionWarning on camera at volume 1.0", Host.Lines);

            Assert.InRange(Colony.RunTo(cond, "Emission Active"), 625, 2499);
            Assert.Contains("Sustainer started: STK_EmissionDrone", Host.Lines);
            Assert.Contains("Shake: 35 for 120 ticks", Host.Lines);
            // Both pawns get the dread memory whatever their roof; only the survival memory later
            // depends on shelter.
            Assert.All(new[] { inside, outside }, p => Assert.Contains(p.needs.mood.thoughts.memories.Memories, m => m.def == STK_DefOf.STK_EmissionDread));

            Assert.Equal(2500, Colony.RunTo(cond, "Emission Passing"));
            Assert.Contains(Host.Lines, l => l.StartsWith("Sound: STK_EmissionAmbient"));
            // The cooldown letter is the only letter, which also shows that no warning letter was
            // queued earlier.
            Assert.Equal(new[] { "STK_CooldownLabel".Translate() }, Find.LetterStack.letters);
            Assert.Contains(inside.needs.mood.thoughts.memories.Memories, m => m.def == STK_DefOf.STK_SurvivedEmission);
            Assert.DoesNotContain(outside.needs.mood.thoughts.memories.Memories, m => m.def == STK_DefOf.STK_SurvivedEmission);

            // After the condition ends, the countdown window is closed and the atmosphere
            // sustainer is stopped, so neither lingers into normal play.
            Colony.RunToEnd(map);
            Assert.False(Find.WindowStack.IsOpen(typeof(Window_EmissionTimer)));
            Assert.Contains("Sustainer ended: STK_EmissionAtmosphere", Host.Lines);
        }

        [Fact]
        public void A_later_emission_sends_the_warning_letter_instead_of_the_dialog()
        {
            Map map = Colony.New();
            // Setting the flag by hand skips the first-contact dialog, leaving the warning letter
            // as the only notice.
            WorldComponent_EmissionScheduler.Instance.HasExperiencedFirstEmission = true;
            Colony.Fire(map);
            Assert.Equal(new[] { "STK_WarningLabel".Translate() }, Find.LetterStack.letters);
            Assert.False(Find.WindowStack.IsOpen(typeof(Dialog_MessageBox)));
        }

        [Fact]
        public void The_timer_window_shows_the_phase_in_capitals_and_the_time_left()
        {
            Map map = Colony.New();
            var cond = Colony.Fire(map);
            var timer = Assert.Single(Find.WindowStack.Windows.OfType<Window_EmissionTimer>());
            Colony.RunTo(cond, "Emission Active");
            // The phase label is upper-cased and the remaining time is shown in in-game hours and
            // minutes, so a 2500-tick phase reads 1h 00m.
            Assert.Equal(new[] { "EMISSION ACTIVE", "1h 00m remaining" }, timer.DrawText());
            // After 1300 ticks, 1200 of the 2500 remain: 1200 / 2500 of an hour is 28.8 minutes,
            // which the window shows truncated as 28m.
            Host.Tick(1300);
            Assert.Equal(new[] { "EMISSION ACTIVE", "28m remaining" }, timer.DrawText());
        }

        [Fact]
        public void Weather_wind_sky_and_edge_glow_follow_each_phase()
        {
            Map map = Colony.New();
            var weather = map.weatherManager;
            var cond = Colony.Fire(map);
            // One tick after firing, before the warning phase, the weather is already the
            // thunderstorm but wind stays at 1, the sky blend at 0, and no edge glow is drawn.
            Host.Tick(1);
            Assert.Equal(("RainyThunderstorm", 1f, 0f), (weather.curWeather.defName, weather.windSpeed, weather.skyLerp));
            Assert.Contains("Edge glow: none", Host.Lines);

            Colony.RunTo(cond, "Emission Incoming");
            // 300 ticks into the warning phase the wind has tripled, the sky blend has started to
            // rise, and the edge glow's alpha follows the blend to four decimals.
            Host.Tick(300);
            Assert.Equal(3f, weather.windSpeed);
            Assert.InRange(weather.skyLerp, 0.03f, 0.3f);
            Assert.Equal(116, GenDraw.lastEdgeCells.Count);
            Assert.Equal(weather.skyLerp, GenDraw.lastEdgeColor.a, 4);

            Colony.RunTo(cond, "Emission Active");
            // Only the active phase swaps in the emission storm weather, with the sky blend near
            // full and a target glow of 0.32.
            Assert.Same(STK_DefOf.STK_EmissionStorm, weather.curWeather);
            Assert.InRange(weather.skyLerp, 0.8f, 1f);
            Assert.Equal(0.32f, weather.skyTarget.Value.glow);

            Colony.RunTo(cond, "Emission Passing");
            // In the cooldown the weather returns to the ordinary thunderstorm at wind 1, and the
            // sky blend drops to 0.3 or less.
            Assert.Equal(("RainyThunderstorm", 1f), (weather.curWeather.defName, weather.windSpeed));
            Assert.InRange(weather.skyLerp, 0f, 0.3f);
        }
    }
}
