/*
 * Provides the mod's two repair-rate settings: plasteel-to-points and points per cycle. The
 * constructor stores the loaded settings in a static field that MendingPotUtility reads. The
 * settings window shows a rounded slider for each value and writes the settings every time it is
 * drawn.
 */
using UnityEngine;
using RimWorld;
using Verse;
using Verse.AI;

namespace LANDALIO.MendingPot
{
    public class MendingPotMod : Mod
    {
        /// <summary>
        /// Null until the mod constructor runs. MendingPotUtility falls back to its defaults in
        /// that case.
        /// </summary>
        public static MendingPotSettings Settings;

        public MendingPotMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<MendingPotSettings>();
        }

        public override string SettingsCategory()
        {
            return "LANDALIO_MP_SettingsCategory".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("LANDALIO_MP_SettingRepairPointsPerPlasteel".Translate(Settings.repairPointsPerPlasteel));
            // The slider returns a float, which is rounded to a whole number within 1–20. These
            // are the same bounds the load clamp and MendingPotUtility apply.
            Settings.repairPointsPerPlasteel = Mathf.RoundToInt(listing.Slider(Settings.repairPointsPerPlasteel, 1f, 20f));
            listing.Gap(4f);
            listing.Label("LANDALIO_MP_SettingRepairPointsPerPlasteelDesc".Translate());

            listing.Gap();
            listing.Label("LANDALIO_MP_SettingRepairPointsPerCycle".Translate(Settings.repairPointsPerCycle));
            Settings.repairPointsPerCycle = Mathf.RoundToInt(listing.Slider(Settings.repairPointsPerCycle, 1f, 50f));
            listing.Gap(4f);
            listing.Label("LANDALIO_MP_SettingRepairPointsPerCycleDesc".Translate());

            listing.End();
            // Runs on every redraw of the window, so changes are saved as the sliders move.
            Settings.Write();
        }
    }

    public class MendingPotSettings : ModSettings
    {
        public int repairPointsPerPlasteel = MendingPotUtility.DefaultRepairPointsPerPlasteel;
        public int repairPointsPerCycle = MendingPotUtility.DefaultRepairPointsPerCycle;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref repairPointsPerPlasteel, "repairPointsPerPlasteel", MendingPotUtility.DefaultRepairPointsPerPlasteel);
            Scribe_Values.Look(ref repairPointsPerCycle, "repairPointsPerCycle", MendingPotUtility.DefaultRepairPointsPerCycle);
            // Clamps after both loading and saving, so values edited outside the slider ranges are
            // brought back within 1–20 and 1–50.
            repairPointsPerPlasteel = Mathf.Clamp(repairPointsPerPlasteel, 1, 20);
            repairPointsPerCycle = Mathf.Clamp(repairPointsPerCycle, 1, 50);
        }
    }
}
