/*
 * Drives a pawn to its target cell, then loops. It searches for a standable, roofed, reachable
 * cell within radius 8 of where the pawn stands, walks there, waits, and searches again. When no
 * cell is found, the target stays as it was.
 */
using System;
using System.Collections.Generic;
using Verse;
using Verse.AI;

namespace TheZone {
    public class JobDriver_SeekShelter : JobDriver {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // No reservations are taken, so several pawns can head for the same cell.
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);

            var pickDest = new Toil {
                initAction = () => {
                    if (TryPickRoofedCell(out var cell))
                        job.targetA = cell;
                }
            };
            yield return pickDest;

            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);

            // The wait is drawn once when the toils are built, so every loop of this job waits the
            // same 60 to 179 ticks.
            var wait = new Toil {
                defaultCompleteMode = ToilCompleteMode.Delay,
                defaultDuration     = Rand.Range(60, 180),
            };
            yield return wait;

            // The condition is always true, so the job never ends by itself; it runs until
            // interrupted.
            yield return Toils_Jump.JumpIf(pickDest, () => true);
        }

        private bool TryPickRoofedCell(out IntVec3 target)
        {
            target = IntVec3.Invalid;

            var map = pawn.Map;
            if (map == null) return false;

            int count = GenRadial.NumCellsInRadius(8f);
            // The radial pattern runs outward from the pawn, so the first match is among the
            // nearest cells.
            for (int i = 0; i < count; i++)
            {
                IntVec3 cell = pawn.Position + GenRadial.RadialPattern[i];
                if (!(cell.InBounds(map) && cell.Standable(map))) continue;
                if (!map.roofGrid.Roofed(cell)) continue;
                if (!pawn.CanReach(cell, PathEndMode.OnCell, Danger.Deadly)) continue;
                target = cell;
                return true;
            }

            return false;
        }
    }
}
