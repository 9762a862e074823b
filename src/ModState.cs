/*
 * Names the states a mod can be in, from running through pending changes to failed.
 */
namespace NomadModManager
{
    enum ModState
    {
        Running,
        StartedNow,
        Disabled,
        Settling,
        NeedsRestart,
        WillDisable,
        WillEnable,
        WillRemove,
        Library,
        NotLoaded,
        Failed,
    }
}
