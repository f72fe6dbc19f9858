/*
 * Names of the two Prism regions the main window shows views in.
 */
namespace MelleVex.Shell.Util
{
    public static class RegionNames
    {
        public static string RibbonRegionName => "RibbonRegion";
        public static string MainContentRegionName => "MainContentRegion";
    }
}
