/*
 * Starts the emission on a map: it refuses to fire while an emission condition is already active
 * there, and otherwise registers a new permanent emission condition.
 */
using RimWorld;
using Verse;

namespace TheZone
{
    public class IncidentWorker_STKEmission : IncidentWorker
    {
        protected override bool CanFireNowSub(IncidentParms parms)
        {
            if (!base.CanFireNowSub(parms)) return false;
            if (!(parms.target is Map map)) return false;
            return !map.gameConditionManager.ConditionIsActive(STK_DefOf.STK_Emission);
        }

        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            if (!(parms.target is Map map)) return false;
            // A duration of -1 together with Permanent means the condition is not ended here by
            // elapsed ticks.
            var cond = GameConditionMaker.MakeCondition(STK_DefOf.STK_Emission, -1);
            cond.Permanent = true;
            map.gameConditionManager.RegisterCondition(cond);
            return true;
        }
    }
}
