namespace NomadModManager
{
    internal sealed partial class ModsMenu
    {
        /// <summary>Opens Browse mods searching for a mod, as the tab's own search box does.</summary>
        void OpenCatalog(string search)
        {
            ShowTab(TabSite);
            _siteSearch = search;
            RunSiteSearch(false);
        }
    }
}
