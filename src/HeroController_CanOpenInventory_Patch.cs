/*
 * Keeps the inventory from opening while the plugin holds the game paused.
 */
using HarmonyLib;

namespace SilkSongSwitcher
{
    [HarmonyPatch(typeof(HeroController), nameof(HeroController.CanOpenInventory))]
    public static class HeroController_CanOpenInventory_Patch
    {
        public static bool Prefix(ref bool __result)
        {
            if (Plugin.gamePaused)
            {
                __result = false;
                // Returning false skips the original method, so callers see the forced false
                // result.
                return false;
            }
            return true;
        }
    }
}
