/*
 * Loads the mod folder into the test host and checks the wiring: the mod class, its settings, the
 * Harmony prefixes, the def references and the translation keys. The second test drives the
 * settings page with clicks and slider moves. It then reads the written settings file into a new
 * settings object to see what was stored.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace TheZone.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Loading_the_mod_folder_reads_settings_applies_patches_and_fills_every_def()
        {
            Colony.New();
            Assert.IsType<TheZoneMod>(Colony.Mod);
            // The first emission delay captured while loading is 20.
            Assert.Equal(20f, Colony.DelayReadAtLoad);
            Assert.Contains("[Log] [The Zone] loaded.", Colony.LoadLines);
            // Loading must log the loaded line and no error or warning.
            Assert.DoesNotContain(Colony.LoadLines, l => l.StartsWith("[Error]") || l.StartsWith("[Warning]"));
            // Each of the three methods must carry a prefix owned by the Harmony id
            // "modder.TheZone"; these prefixes are what PatchTests exercises.
            foreach (var method in new[] { AccessTools.Method(typeof(IncidentWorker_OrbitalTraderArrival), "CanFireNowSub"),
                AccessTools.Method(typeof(Pawn_JobTracker), "StartJob"), AccessTools.Method(typeof(Reachability), "CanReach") })
                Assert.Contains(Harmony.GetPatchInfo(method).Prefixes, p => p.owner == "modder.TheZone");

            // Every DefOf field must be bound after loading; a null here means a def name no
            // longer matches.
            Assert.All(typeof(STK_DefOf).GetFields(), f => Assert.NotNull(f.GetValue(null)));
            Assert.IsType<IncidentWorker_STKEmission>(DefDatabase<IncidentDef>.GetNamed("STK_Emission").Worker);
            Assert.Equal(typeof(GameCondition_STKEmission), STK_DefOf.STK_Emission.conditionClass);
            Assert.Equal(typeof(JobDriver_SeekShelter), STK_DefOf.STK_SeekShelter.driverClass);
            // The husk hediff must have exactly these two comps, in this order.
            Assert.Equal(new[] { typeof(HediffComp_HuskAmbient), typeof(HediffComp_HuskDecay) },
                STK_DefOf.STK_EmissionHusk.comps.Select(c => c.compClass));
            Assert.True(STK_DefOf.STK_EmissionDrone.sustain && STK_DefOf.STK_EmissionAtmosphere.sustain);
            // Each key must translate to something other than itself, so the letters and the
            // dialog show real text.
            foreach (string key in new[] { "STK_WarningLabel", "STK_WarningDesc", "STK_CooldownLabel", "STK_CooldownDesc", "STK_FirstContactTitle", "STK_FirstContactText" })
                Assert.NotEqual(key, key.Translate());
        }

        [Fact]
        public void Settings_page_choices_are_written_to_the_settings_file_and_read_back()
        {
            Map map = Colony.New();
            map.areaManager.AllAreas.Add(new Area("Shelter"));
            map.areaManager.AllAreas.Add(new Area("Barn"));
            // Areas that cannot be assigned as allowed areas are left out of the shelter menu,
            // which lists "(disabled)" first and then the other areas by name.
            map.areaManager.AllAreas.Add(new Area("Snow clearing", assignableAsAllowed: false));
            var page = new Dialog_ModSettings(Colony.Mod);
            Find.WindowStack.Add(page);

            // Clicking the button that shows the current choice opens the menu; "(disabled)" is
            // its label while no shelter area is set.
            Assert.True(Find.WindowStack.Click("(disabled)"));
            Assert.Equal(new[] { "[(disabled)]", "[Barn]", "[Shelter]" }, Find.WindowStack.Windows.OfType<FloatMenu>().Single().DrawText());
            Assert.True(Find.WindowStack.Click("Shelter"));
            // The start phase works the same way: clicking the current "Buildup" opens its menu,
            // and "Warning" picks the new phase.
            Assert.True(Find.WindowStack.Click("Buildup"));
            Assert.True(Find.WindowStack.Click("Warning"));
            Assert.True(Find.WindowStack.Slide("Emission frequency", 70f));
            Assert.True(Find.WindowStack.Slide("First emission delay", 7.6f));
            Assert.True(Find.WindowStack.Slide("Exposure severity", 130f));
            // The husk toggle starts on, so one click stores false.
            Assert.True(Find.WindowStack.Click("Enable emission husks"));
            // The requested values are 70, 7.6 and 130, but the page stores 60, 8 and 125; the
            // label already shows the stored 125.
            Assert.Contains("Exposure severity: 125%", page.DrawText());
            page.Close();

            var read = new TheZoneModSettings();
            Scribe.LoadFromFile(Host.SettingsFile("modder.TheZone", "TheZoneMod"), read);
            // Only the human shelter area was chosen, so the animal one stays empty.
            Assert.Equal(("Shelter", "", ShelterRestrictionStart.Warning, false), (read.shelterAreaName, read.animalShelterAreaName, read.shelterStartPhase, read.enableHusks));
            Assert.Equal((60f, 8f, 125f), (read.emissionFrequencyDays, read.firstEmissionDelayDays, read.exposureSeverityPercent));

            // With no game loaded there are no areas to list, so the menu offers only
            // "(disabled)".
            Current.Game = null;
            Find.WindowStack.Add(new Dialog_ModSettings(Colony.Mod));
            Assert.True(Find.WindowStack.Click("(disabled)"));
            Assert.Equal(new[] { "[(disabled)]" }, Find.WindowStack.Windows.OfType<FloatMenu>().Single().DrawText());
        }
    }
}
