/*
 * Lists the emission phases at which shelter restriction can be set to start.
 */
namespace TheZone
{
    public enum ShelterRestrictionStart { Warning, Buildup, Emission }
}
