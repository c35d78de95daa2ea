using System.Collections;

namespace SilkSongSwitcher
{
    using HarmonyLib;

    /// <summary>
    /// Patch for setting RespawningHero property
    /// Executes before the property is set
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.RespawningHero), MethodType.Setter)]
    public static class GameManager_RespawningHero_Set_Patch
    {
        public static void Prefix(bool value)
        {
            // Only a change to true counts as a death, and deaths are ignored before a save has
            // been continued.
            if (value && Plugin.gameStarted)
            {
                Plugin.Logger.LogInfo("Player death detected: RespawningHero set to true.");
                // Tells the other game to take over before freezing this one. The send blocks
                // until the reply arrives or fails.
                Plugin.SendMessageToHollowKnight("resume_game");
                Plugin.PauseGame();
            }
        }
    }

    /// <summary>
    /// Patch for RunContinueGame method
    /// Executes after coroutine is set up
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.RunContinueGame), new[] { typeof(bool) })]
    public static class GameManager_RunContinueGame_Patch
    {
        public static void Postfix(ref IEnumerator __result)
        {
            // Wrap the original coroutine so we can execute custom code after it completes
            __result = WrapCoroutine(__result);
        }

        private static IEnumerator WrapCoroutine(IEnumerator original)
        {
            // Drains the original coroutine step by step so the game sees the same yields, then
            // runs the start logic once it has finished.
            while (original.MoveNext())
            {
                yield return original.Current;
            }

            Plugin.Logger.LogInfo("Game start detected: RunContinueGame completed.");
            Plugin.gameStarted = true;
            Plugin.StartListeningToHollowKnight();
        }
    }

    /// <summary>
    /// Patch for ReturnToMainMenu method
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ReturnToMainMenu),
        new[] { typeof(bool), typeof(System.Action<bool>), typeof(bool), typeof(bool) })]
    public static class GameManager_ReturnToMainMenu_Patch
    {
        public static void Postfix()
        {
            Plugin.Logger.LogInfo("Return to Main Menu detected.");
            Plugin.gameStarted = false;
            // This blocks the main thread until the listener thread exits.
            Plugin.StopListeningToHollowKnight();
        }
    }
}
