// Stands in for the game's API: sounds are not played, only recorded as lines that a run shows.
using Verse;

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        public float volumeFactor;
        public MaintenanceType Maintenance;
        public TargetInfo target;

        public static SoundInfo OnCamera(MaintenanceType maint = MaintenanceType.None) =>
            new SoundInfo { volumeFactor = 1f, Maintenance = maint };

        public static SoundInfo InMap(TargetInfo maker, MaintenanceType maint = MaintenanceType.None) =>
            new SoundInfo { volumeFactor = 1f, Maintenance = maint, target = maker };

        public override string ToString() => target.Map != null ? $"at {target.Cell}" : "on camera";
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) =>
            Host.Show($"Sound: {soundDef.defName} {info} at volume {info.volumeFactor:F1}");

        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) =>
            soundDef.PlayOneShot(SoundInfo.OnCamera());

        /// <summary>Only a sustained def makes a sustainer; any other is an error and gives null.</summary>
        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info)
        {
            if (!soundDef.sustain)
            {
                Log.Error($"Tried to spawn a sustainer from non-sustainer sound {soundDef.defName}.");
                return null;
            }
            Host.Show($"Sustainer started: {soundDef.defName}");
            return new Sustainer { def = soundDef, info = info };
        }
    }

    public class Sustainer
    {
        public SoundDef def;
        public SoundInfo info;
        public bool Ended { get; private set; }
        public int lastMaintainTick = -1;

        /// <summary>
        /// Nothing ends a sustainer in this stub except End(). In the game, a sustainer that is not
        /// maintained as its maintenance type requires ends on its own.
        /// </summary>
        public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;

        public void End()
        {
            if (Ended) return;
            Ended = true;
            Host.Show($"Sustainer ended: {def.defName}");
        }
    }
}
