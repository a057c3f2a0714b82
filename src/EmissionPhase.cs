/*
 * Names the four phases an emission condition can be in.
 */
namespace TheZone
{
    public enum EmissionPhase { Warning, Buildup, Emission, Cooldown }
}
