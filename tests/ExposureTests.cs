/*
 * Checks how the emission exposure hediff builds up and drains over a cycle, read through
 * Colony.Exposure. Gains apply only to unroofed pawns without the husk hediff, scale with the
 * exposure severity setting and stop at 1. Exposure then falls during the cooldown and is cleared
 * when the condition ends.
 */
using RimWorld;
using Verse;
using Xunit;

namespace TheZone.Tests
{
    public class ExposureTests
    {
        [Fact]
        public void Unroofed_pawns_gain_exposure_scaled_by_the_setting_up_to_one_and_roofed_pawns_and_husks_none()
        {
            Map map = Colony.New();
            TheZoneMod.Settings.exposureSeverityPercent = 200f;
            Pawn outside = Colony.Colonist(map, 25, 25), inside = Colony.Colonist(map, 12, 12), husk = Colony.Colonist(map, 20, 20);
            husk.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionHusk, husk));
            var earlier = HediffMaker.MakeHediff(STK_DefOf.STK_EmissionExposure, outside);
            earlier.Severity = 0.5f;
            outside.health.AddHediff(earlier);

            Colony.RunTo(Colony.Fire(map), "Emission Active");
            // The loop waits up to 30 single ticks for the first nonzero reading, so the exact
            // value can be checked right after the first gain.
            for (int i = 0; i < 30 && Colony.Exposure(outside) == 0f; i++) Host.Tick(1);
            Assert.Equal(0.096f, Colony.Exposure(outside), 4);
            // Eleven more 30-tick steps push the value past 1, so the assertion shows the clamp
            // rather than an exact sum.
            Host.Tick(30 * 11);
            Assert.Equal(1f, Colony.Exposure(outside));
            Assert.Equal(0f, Colony.Exposure(inside));
            Assert.Equal(0f, Colony.Exposure(husk));
        }

        [Fact]
        public void Exposure_falls_in_the_cooldown_and_is_cleared_at_the_end()
        {
            Map map = Colony.New();
            Pawn outside = Colony.Colonist(map, 25, 25);
            Colony.RunTo(Colony.Fire(map), "Emission Passing");
            float atCooldown = Colony.Exposure(outside);
            Assert.True(atCooldown > 0.5f);
            Host.Tick(600);
            // 600 ticks of cooldown lower exposure by 0.1.
            Assert.Equal(atCooldown - 0.1f, Colony.Exposure(outside), 3);
            Colony.RunToEnd(map);
            Assert.Equal(0f, Colony.Exposure(outside));
        }
    }
}
