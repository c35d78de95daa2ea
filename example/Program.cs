// The host's part: the game's objects, the plug-in loaded as BepInEx loads it, and one frame
// (the plug-in's Update) after each typed command, followed by a line of game state.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

var game = new GameManager();
HeroController.instance = new HeroController();

// Picks the plug-in class by its BepInPlugin attribute, not by name; First throws if no type
// carries it.
Type pluginType = Assembly.Load("SilkSongSwitcher").GetTypes()
    .First(type => type.GetCustomAttribute<BepInPlugin>() != null);
object plugin = Activator.CreateInstance(pluginType);
// Both methods are fetched as non-public instance methods; a public one would give null and make
// Invoke throw.
MethodInfo update = pluginType.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
// Awake runs once, before the first frame.
pluginType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

string line;
while ((line = Console.ReadLine()) != null)
{
    switch (line.Trim())
    {
        case "continue":
            // Draining the enumerator runs the whole coroutine within one command instead of
            // across frames.
            var coroutine = game.RunContinueGame(true);
            while (coroutine.MoveNext())
            {
            }
            break;
        case "die":
            // Goes through the property's setter, which stays a real call because the stub marks
            // it NoInlining.
            game.RespawningHero = true;
            break;
        case "F6":
            // Cleared right after Update below, so GetKeyDown reports F6 in one frame only.
            Input.KeyDownThisFrame = KeyCode.F6;
            break;
        case "inventory":
            Console.WriteLine("Inventory can open: " + HeroController.instance.CanOpenInventory());
            break;
        case "menu":
            game.ReturnToMainMenu(false, null, false, false);
            break;
        case "":
            break;
        default:
            Console.WriteLine("Commands: continue, die, F6, inventory, menu, or an empty line for a frame.");
            break;
    }

    // Every line, known command or not, is followed by exactly one Update.
    update.Invoke(plugin, null);
    Input.KeyDownThisFrame = null;
    // ManagerSingleton holds one static InputHandler, so this reads the same handler the plug-in
    // changes.
    Console.WriteLine($"time scale {Time.timeScale}, audio paused {AudioListener.pause}, " +
        $"full screen {Screen.fullScreen}, hero control {HeroController.instance.HasControl}, " +
        $"input accepted {ManagerSingleton<InputHandler>.Instance.AcceptingInput}");
}
