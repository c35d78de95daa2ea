// Stand-in for the game's own classes that the plug-in patches and calls. Each keeps the state
// its calls change. The patched members are never inlined, so Harmony's patches reach every caller.
using System;
using System.Collections;
using System.Runtime.CompilerServices;

public class GameManager
{
    public bool RespawningHero { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

    /// <summary>
    /// Coroutine that loads a save in a few steps.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator RunContinueGame(bool fromMenu)
    {
        for (int frame = 0; frame < 3; frame++)
        {
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnToMainMenu(bool save, Action<bool> callback, bool endOfGame, bool force)
    {
        callback?.Invoke(true);
    }
}

public class HeroController
{
    public static HeroController instance;

    public bool HasControl { get; private set; } = true;

    public void RegainControl()
    {
        HasControl = true;
    }

    public void RelinquishControl()
    {
        HasControl = false;
    }

    /// <summary>
    /// Nothing in this stand-in forbids the inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanOpenInventory()
    {
        return true;
    }
}

public class InputHandler
{
    public bool AcceptingInput { get; private set; } = true;

    public void StartAcceptingInput()
    {
        AcceptingInput = true;
    }

    public void StopAcceptingInput()
    {
        AcceptingInput = false;
    }
}

public static class ManagerSingleton<T> where T : new()
{
    public static T Instance { get; } = new T();
}
