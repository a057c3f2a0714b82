/*
 * Harmony prefixes that apply emission effects. Orbital traders cannot fire while an emission is
 * active on the target map. While shelter mode is on, job starts and reachability checks are
 * changed for non-colonist pawns. The job patch sends pawns caught outside to a roofed cell and
 * sends unowned animals off the map. Redirected jobs are started from inside StartJob with a
 * forced interruption, and the prefix then skips the original call.
 */
using System;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace TheZone
{
    // =========================================================
    // Comms Blackout: prevent orbital traders from arriving during emission.
    // =========================================================
    [HarmonyPatch(typeof(IncidentWorker_OrbitalTraderArrival), "CanFireNowSub")]
    public static class Patch_CommsBlackout
    {
        /// <summary>
        /// Returning false skips the original method, so the false in __result stands and the
        /// trader incident cannot fire on that map.
        /// </summary>
        public static bool Prefix(IncidentParms parms, ref bool __result)
        {
            if (parms.target is Map map &&
                map.gameConditionManager.ConditionIsActive(STK_DefOf.STK_Emission))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    // =========================================================
    // Shelter Zone: when a non-colonist pawn caught outside starts a job,
    // redirect it to the nearest reachable roofed cell; wild animals leave the map.
    // =========================================================
    [HarmonyPatch(typeof(Pawn_JobTracker), "StartJob")]
    public static class Patch_ShelterProtection
    {
        public static bool Prefix(Pawn_JobTracker __instance, Job newJob)
        {
            // The jobs this prefix starts itself pass straight through; otherwise each redirect
            // would re-enter the prefix and redirect again.
            if (newJob?.def == STK_DefOf.STK_SeekShelter) return true;
            if (newJob?.def == JobDefOf.Goto && newJob.exitMapOnArrival) return true;
            if (!GameCondition_STKEmission.ShelterActive) return true;

            // This check comes before the colonist exemption, so a Goto onto the pawn's own cell
            // is dropped for every spawned pawn while shelter is active.
            if (newJob?.def == JobDefOf.Goto)
            {
                Pawn traversePawn = Traverse.Create(__instance).Field<Pawn>("pawn").Value;
                if (traversePawn != null && traversePawn.Spawned
                    && newJob.targetA.IsValid && newJob.targetA.Cell == traversePawn.Position)
                    return false;
            }

            // The tracker's pawn field is private, so it is read through Traverse.
            Pawn pawn = Traverse.Create(__instance).Field<Pawn>("pawn").Value;
            if (pawn == null || !pawn.Spawned || pawn.Dead || pawn.Downed) return true;
            if (pawn.IsColonist) return true;
            if (pawn.health?.hediffSet?.HasHediff(STK_DefOf.STK_EmissionHusk) == true) return true;

            Map map = pawn.Map;
            if (map == null) return true;
            // A pawn already under a roof keeps its job, whatever it is.
            if (map.roofGrid.Roofed(pawn.Position)) return true;

            // An unowned animal gets a Goto flagged to leave the map on arrival; with no exit
            // spot, its original job runs.
            if (pawn.RaceProps.Animal && pawn.Faction is null)
            {
                if (RCellFinder.TryFindBestExitSpot(pawn, out var exitCell))
                {
                    var exitJob = JobMaker.MakeJob(JobDefOf.Goto, exitCell);
                    exitJob.exitMapOnArrival = true;
                    __instance.StartJob(exitJob,
                        JobCondition.InterruptForced, null, false,
                        true, null, null, false, false, null, false, true, false);
                    return false;
                }
                return true;
            }

            // Only pawns that are spawned, alive, not downed, not colonists, not husks and
            // unroofed reach this point.
            IntVec3 shelterCell = FindNearestRoofedCell(pawn, map);
            if (shelterCell.IsValid)
            {
                __instance.StartJob(JobMaker.MakeJob(STK_DefOf.STK_SeekShelter, shelterCell),
                    JobCondition.InterruptForced, null, false,
                    true, null, null, false, false, null, false, true, false);
                return false;
            }
            // With no roofed cell found, the original job goes ahead.
            return true;
        }

        /// <summary>
        /// Walks the radial pattern outward to radius 60 and returns the first cell that is
        /// standable, roofed and reachable, so the nearest by ring order; it returns Invalid when
        /// there is none. The pawn stands unroofed here, so the reachability prefix below defers to
        /// vanilla for these checks.
        /// </summary>
        private static IntVec3 FindNearestRoofedCell(Pawn pawn, Map map)
        {
            IntVec3 best = IntVec3.Invalid;
            int count = GenRadial.NumCellsInRadius(60f);
            for (int i = 0; i < count; i++)
            {
                IntVec3 cell = pawn.Position + GenRadial.RadialPattern[i];
                if (!(cell.InBounds(map) && cell.Standable(map))) continue;
                if (!map.roofGrid.Roofed(cell)) continue;
                if (!pawn.CanReach(cell, PathEndMode.OnCell, Danger.Deadly)) continue;
                best = cell;
                break;
            }
            return best;
        }
    }

    // =========================================================
    // Reachability:
    //   RULE 1 — source roofed + target roofed  → allow (normal movement)
    //   RULE 2 — source roofed + target unroofed → block (confines non-colonists)
    //   RULE 3 — source unroofed               → defer entirely to vanilla
    // =========================================================
    [HarmonyPatch(typeof(Reachability), "CanReach",
        new Type[] { typeof(IntVec3), typeof(LocalTargetInfo), typeof(PathEndMode), typeof(TraverseParms) })]
    public static class Patch_RoofedReachabilityOnly
    {
        // Confines sheltered pawns: once a pawn stands on a roofed cell, any check toward an
        // open-sky cell fails. A raider inside a roofed room can still path to another roofed
        // cell, but not out into the open, so it stays under the roof.
        public static bool Prefix(Reachability __instance, IntVec3 start, LocalTargetInfo dest,
                                  TraverseParms traverseParams, ref bool __result)
        {
            if (!GameCondition_STKEmission.ShelterActive) return true;

            Pawn pawn = traverseParams.pawn;
            if (pawn == null) return true;
            if (pawn.IsColonist) return true;
            if (pawn.health?.hediffSet?.HasHediff(STK_DefOf.STK_EmissionHusk) == true) return true;
            // Colonists, husks and unowned animals always get vanilla reachability.
            if (pawn.RaceProps.Animal && pawn.Faction is null) return true;

            // Reachability keeps its map in a private field, read here through Traverse.
            var map = Traverse.Create(__instance).Field<Map>("map").Value;
            if (map == null) return true;

            // RULE 3: source unroofed — defer entirely to vanilla
            if (!map.roofGrid.Roofed(start)) return true;

            // RULE 1 / RULE 2: check destination roof
            IntVec3 target = dest.Cell;
            // Destinations without a valid cell get vanilla reachability.
            if (!target.IsValid) return true;
            if (map.roofGrid.Roofed(target)) return true;

            // RULE 2: unroofed target is out of bounds
            __result = false;
            // Skipping the original method keeps the false result.
            return false;
        }
    }
}
