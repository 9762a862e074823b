namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
    }
}
