/*
 * Identity constants; the GUID also names the plugin's Harmony instance.
 */
namespace SilkSongSwitcher
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "SilkSongDeathSwap";
        public const string PLUGIN_NAME = "Silk Song Death Swap";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
