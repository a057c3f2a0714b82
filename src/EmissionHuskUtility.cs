/*
 * Raises undead husks from corpses exposed to the emission. RiseHusks collects the exposed corpses
 * on a map, makes sure a husk faction exists and is hostile to every other faction, then gives
 * each humanlike corpse a one-in-five chance to be passed to TryRiseAsSingleHusk. That method
 * resurrects the pawn, moves it to the husk faction, rearms it and sets it to guard the spot where
 * it stood. Finally, exposure is cleared from every collected corpse, so a corpse that failed its
 * roll is not rolled again on a later call.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace TheZone
{
    public static class EmissionHuskUtility
    {
        public static void RiseHusks(Map map)
        {
            // Copied into a list because resurrection removes corpses from the map while the loop
            // runs.
            var exposedCorpses = map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse)
                .OfType<Corpse>()
                .Where(c =>
                    c.InnerPawn != null &&
                    !c.InnerPawn.Discarded &&
                    c.InnerPawn.health.hediffSet.HasHediff(STK_DefOf.STK_EmissionExposure))
                .ToList();

            if (exposedCorpses.Count == 0) return;

            Faction huskFaction = Find.FactionManager.AllFactions
                .FirstOrDefault(f => f.def == STK_DefOf.STK_EmissionHusks);

            if (huskFaction == null)
            {
                Log.Warning("[The Zone] EmissionHusks faction not found — creating it now.");
                huskFaction = FactionGenerator.NewGeneratedFaction(
                    new FactionGeneratorParms(STK_DefOf.STK_EmissionHusks));
                Find.FactionManager.Add(huskFaction);
            }

            if (huskFaction == null)
            {
                Log.Error("[The Zone] EmissionHusks faction could not be created — husks will not rise.");
                return;
            }

            // Relations are forced to hostile on every call, which also covers factions added
            // since the last one.
            foreach (Faction other in Find.FactionManager.AllFactions.ToList())
            {
                if (other == huskFaction) continue;
                huskFaction.SetRelationDirect(other, FactionRelationKind.Hostile);
            }

            int risen = 0;

            foreach (Corpse corpse in exposedCorpses)
            {
                if (corpse.InnerPawn.RaceProps.Animal) continue;
                // For example, ten exposed human corpses give about two husks on average.
                if (!Rand.Chance(0.20f)) continue;
                if (TryRiseAsSingleHusk(corpse, huskFaction)) risen++;
            }

            foreach (Corpse corpse in exposedCorpses)
            {
                Pawn p = corpse.InnerPawn;
                if (p == null || p.Discarded) continue;
                Hediff h = p.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
                if (h != null) p.health.RemoveHediff(h);
            }
        }

        private static bool TryRiseAsSingleHusk(Corpse corpse, Faction huskFaction)
        {
            Pawn pawn = corpse.InnerPawn;
            if (pawn == null || pawn.Discarded) return false;

            // Kept so the pawn can get its own weapon back if it returns without one.
            ThingWithComps savedWeapon = pawn.equipment?.Primary;

            var resurrectionParams = new ResurrectionParams { noLord = true };
            if (!ResurrectionUtility.TryResurrect(pawn, resurrectionParams))
                return false;

            // Leaves any group the pawn is in, so the only lord it ends up in is the husk guard
            // lord made below.
            if (pawn.lord != null)
            {
                pawn.lord.ownedPawns.Remove(pawn);
                pawn.lord = null;
            }

            pawn.SetFaction(huskFaction);

            if (pawn.equipment != null && pawn.equipment.Primary == null
                && savedWeapon != null && !savedWeapon.Destroyed)
            {
                if (savedWeapon.Spawned) savedWeapon.DeSpawn();
                pawn.equipment.AddEquipment(savedWeapon);
            }

            if (pawn.equipment != null && pawn.equipment.Primary == null && pawn.Spawned)
            {
                // The radial pattern runs nearest cell first, so the closest weapon within five
                // cells is taken.
                int cellCount = GenRadial.NumCellsInRadius(5f);
                for (int i = 0; i < cellCount; i++)
                {
                    IntVec3 cell = pawn.Position + GenRadial.RadialPattern[i];
                    if (!cell.InBounds(pawn.Map)) continue;
                    // Copied because despawning a weapon changes this cell's thing list.
                    foreach (Thing t in cell.GetThingList(pawn.Map).ToList())
                    {
                        if (t is ThingWithComps wpn
                            && (wpn.def.IsMeleeWeapon || wpn.def.IsRangedWeapon)
                            && !wpn.Destroyed && wpn.Spawned)
                        {
                            wpn.DeSpawn();
                            pawn.equipment.AddEquipment(wpn);
                            break;
                        }
                    }
                    if (pawn.equipment.Primary != null) break;
                }
            }

            pawn.health.AddHediff(HediffMaker.MakeHediff(STK_DefOf.STK_EmissionHusk, pawn));
            Hediff exposure = pawn.health.hediffSet.GetFirstHediffOfDef(STK_DefOf.STK_EmissionExposure);
            if (exposure != null) pawn.health.RemoveHediff(exposure);

            // Each husk gets its own lord, which holds the cell where it rose.
            LordJob idleJob = new LordJob_DefendPoint(pawn.Position);
            LordMaker.MakeNewLord(huskFaction, idleJob, pawn.Map, Gen.YieldSingle(pawn));

            return true;
        }
    }
}
