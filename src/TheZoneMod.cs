/*
 * Holds the mod's player settings and draws their settings page. On construction, the mod loads
 * the settings into a static property that other code reads, and applies the Harmony patches in
 * the assembly. The page picks colonist and animal shelter areas by label from the current map and
 * the phase when restriction starts. It also has sliders for emission frequency, first-emission
 * delay and exposure severity, plus a husk toggle. Values are saved under fixed keys with defaults
 * that match the field initialisers.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace TheZone
{
    public class TheZoneModSettings : ModSettings
    {
        /// <summary>
        /// Areas are stored by label, not by reference, so the value is not tied to one map's area
        /// object; the empty string means disabled.
        /// </summary>
        public string shelterAreaName = "";
        public string animalShelterAreaName = "";
        public ShelterRestrictionStart shelterStartPhase = ShelterRestrictionStart.Buildup;
        public bool enableHusks = true;
        /// <summary>
        /// Days between emissions before the scheduler's ±30% spread; the slider keeps it within 5
        /// to 60.
        /// </summary>
        public float emissionFrequencyDays = 16f;
        /// <summary>
        /// Read once, when the scheduler first ticks without a schedule; later changes do not move
        /// an already set first emission.
        /// </summary>
        public float firstEmissionDelayDays = 15f;
        /// <summary>
        /// Percent, set in steps of 25 between 25 and 300 on the slider.
        /// </summary>
        public float exposureSeverityPercent = 100f;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref shelterAreaName, "shelterAreaName", "");
            Scribe_Values.Look(ref animalShelterAreaName, "animalShelterAreaName", "");
            Scribe_Values.Look(ref shelterStartPhase, "shelterStartPhase", ShelterRestrictionStart.Buildup);
            Scribe_Values.Look(ref enableHusks, "enableHusks", true);
            Scribe_Values.Look(ref emissionFrequencyDays, "emissionFrequencyDays", 16f);
            Scribe_Values.Look(ref firstEmissionDelayDays, "firstEmissionDelayDays", 15f);
            Scribe_Values.Look(ref exposureSeverityPercent, "exposureSeverityPercent", 100f);
            base.ExposeData();
        }
    }

    public class TheZoneMod : Mod
    {
        public static TheZoneModSettings Settings { get; private set; }

        public TheZoneMod(ModContentPack content) : base(content)
        {
            // Settings must be assigned before anything reads TheZoneMod.Settings, such as the
            // scheduler on its first tick.
            Settings = GetSettings<TheZoneModSettings>();
            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // survival patches.
            new HarmonyLib.Harmony("modder.TheZone").PatchAll();
            Log.Message("[The Zone] loaded.");
        }

        public override string SettingsCategory() => "The Zone - Emissions";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var l = new Listing_Standard();
            l.Begin(inRect);

            l.Label("Shelter Zones — automatically restrict pawns to an allowed area during emissions");
            l.Gap(4f);
            DrawAreaDropdown(l, "Colonist shelter area:",
                Settings.shelterAreaName, v => Settings.shelterAreaName = v);
            DrawAreaDropdown(l, "Animal shelter area:",
                Settings.animalShelterAreaName, v => Settings.animalShelterAreaName = v);

            Rect phaseRow = l.GetRect(30f);
            Widgets.Label(phaseRow.LeftPart(0.45f), "Start restriction at:");
            // The button shows the current enum name; the float menu offers the three phases, and
            // picking one writes it straight into the settings.
            if (Widgets.ButtonText(phaseRow.RightPart(0.53f), Settings.shelterStartPhase.ToString()))
            {
                var phases = new System.Collections.Generic.List<FloatMenuOption>
                {
                    new("Warning", () => Settings.shelterStartPhase = ShelterRestrictionStart.Warning),
                    new("Buildup", () => Settings.shelterStartPhase = ShelterRestrictionStart.Buildup),
                    new("Emission", () => Settings.shelterStartPhase = ShelterRestrictionStart.Emission),
                };
                Find.WindowStack.Add(new FloatMenu(phases));
            }

            l.Gap(12f);
            l.Label("Difficulty");
            l.Gap(4f);

            Rect freqR = l.GetRect(30f);
            Widgets.Label(freqR.LeftPart(0.45f),
                $"Emission frequency: {Settings.emissionFrequencyDays:F0} days");
            // The last argument rounds the value to whole days, and the range is 5 to 60.
            Settings.emissionFrequencyDays = Widgets.HorizontalSlider(
                freqR.RightPart(0.53f), Settings.emissionFrequencyDays,
                5f, 60f, true, null, null, null, 1f);

            l.Gap(2f);

            Rect delayR = l.GetRect(30f);
            Widgets.Label(delayR.LeftPart(0.45f),
                $"First emission delay: {Settings.firstEmissionDelayDays:F0} days");
            Settings.firstEmissionDelayDays = Widgets.HorizontalSlider(
                delayR.RightPart(0.53f), Settings.firstEmissionDelayDays,
                5f, 60f, true, null, null, null, 1f);

            l.Gap(2f);

            Rect sevR = l.GetRect(30f);
            Widgets.Label(sevR.LeftPart(0.45f),
                $"Exposure severity: {Settings.exposureSeverityPercent:F0}%");
            // Rounded to steps of 25, so the value moves 25, 50, 75 and so on up to 300.
            Settings.exposureSeverityPercent = Widgets.HorizontalSlider(
                sevR.RightPart(0.53f), Settings.exposureSeverityPercent,
                25f, 300f, true, null, null, null, 25f);

            l.Gap(2f);
            l.CheckboxLabeled("Enable emission husks",
                ref Settings.enableHusks,
                "Dead humanoids exposed during the emission have a chance to resurrect as hostile husks.");

            l.Gap(12f);
            // Font and colour are global GUI state, so they are set back right after this hint
            // line to keep them off later drawing.
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            l.Label("Drafted colonists and roamer animals ignore area restrictions (vanilla behavior).");
            GUI.color = Color.white;
            Text.Font = GameFont.Small;

            l.End();
        }

        /// <summary>
        /// Draws a label and a button in one row. The button opens a menu with "(disabled)", which
        /// passes the empty string, plus every area on the current map that can serve as an allowed
        /// area, sorted by label. The chosen label goes to onSelect.
        /// </summary>
        private static void DrawAreaDropdown(Listing_Standard listing, string label, string currentValue, System.Action<string> onSelect)
        {
            Rect row = listing.GetRect(30f);
            Widgets.Label(row.LeftPart(0.45f), label);

            // NullOrEmpty also covers a null value, showing it as disabled.
            string display = currentValue.NullOrEmpty() ? "(disabled)" : currentValue;
            if (Widgets.ButtonText(row.RightPart(0.53f), display))
            {
                var areas = new System.Collections.Generic.List<FloatMenuOption>();
                areas.Add(new FloatMenuOption("(disabled)", () => onSelect.Invoke("")));

                // With no current map, such as in the main menu, only "(disabled)" is offered.
                if (Find.CurrentMap != null)
                {
                    foreach (Area a in Find.CurrentMap.areaManager.AllAreas
                        .Where(a => a.AssignableAsAllowed())
                        .OrderBy(a => a.Label))
                    {
                        // Each option's closure captures its own label string.
                        string opt = a.Label;
                        areas.Add(new FloatMenuOption(opt, () => onSelect.Invoke(opt)));
                    }
                }

                Find.WindowStack.Add(new FloatMenu(areas));
            }

            listing.Gap(2f);
        }
    }
}
