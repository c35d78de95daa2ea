/*
 * Drives the plug-in through the stubbed game in one process, with a single shared Plugin,
 * GameManager and captured console log. The static constructor sends console output into a
 * StringWriter, runs Awake once and keeps what it logged. Each test's constructor returns to the
 * menu, resumes the game and clears the log. Frames are simulated by setting a key, calling Update
 * through reflection and clearing the key. TCP on loopback reaches the plug-in's listener on port
 * 5002, and a test listener on port 5001 plays the companion.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using SilkSongSwitcher;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its ports are fixed, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    static readonly StringWriter Log = new StringWriter();
    static readonly Plugin LoadedPlugin = new Plugin();
    static readonly GameManager Game = new GameManager();
    /// <summary>
    /// Awake's output, kept apart because each test's constructor clears Log.
    /// </summary>
    static readonly string LoadLog;

    static PluginTests()
    {
        // Synchronized, because the plug-in's listener thread can write alongside the test thread.
        Console.SetOut(TextWriter.Synchronized(Log));
        HeroController.instance = new HeroController();
        // Awake runs once for the whole class, so the patches are applied once.
        Call("Awake");
        LoadLog = Log.ToString();
    }

    public PluginTests()
    {
        // Each test starts in the main menu with the game running.
        Game.ReturnToMainMenu(false, null, false, false);
        // Leaving to the menu clears gameStarted and closes the listener, as
        // ReturnToMenuStopsPlayAndFreesThePort shows. ResumeGame undoes any pause left behind, so
        // each test starts with AssertPaused(false) holding.
        Plugin.ResumeGame();
        Log.GetStringBuilder().Clear();
    }

    /// <summary>
    /// Looks up a non-public instance method by name; a missing or public method makes GetMethod
    /// return null and Invoke throw.
    /// </summary>
    static void Call(string message) =>
        typeof(Plugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(LoadedPlugin, null);

    /// <summary>
    /// A key stays down for exactly one Update, as in the host loop.
    /// </summary>
    static void Frame(KeyCode? keyDown = null)
    {
        Input.KeyDownThisFrame = keyDown;
        Call("Update");
        Input.KeyDownThisFrame = null;
    }

    static void ContinueGame()
    {
        var coroutine = Game.RunContinueGame(true);
        while (coroutine.MoveNext())
        {
            // Play must not count as started while the coroutine still yields; the flag is
            // expected only once MoveNext returns false.
            Assert.False(Plugin.gameStarted);
        }
    }

    // Sends as the companion does, waiting for the listener thread to bind, and returns the reply.
    static string SendToPlugin(string message)
    {
        // The filter catches attempts 0 to 49, so up to 50 waits of 100 ms (about five seconds)
        // pass before the next SocketException propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", 5002);
                var stream = client.GetStream();
                stream.Write(Encoding.UTF8.GetBytes(message));
                var buffer = new byte[1024];
                // A single Read returns whatever has arrived, up to 1024 bytes.
                return Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer));
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    static void AssertPaused(bool paused)
    {
        // Paused means time scale 0, audio paused, no hero control and no input; running is the
        // reverse, with scale 1.
        Assert.Equal(paused ? 0f : 1f, Time.timeScale);
        Assert.Equal(paused, AudioListener.pause);
        Assert.Equal(!paused, HeroController.instance.HasControl);
        Assert.Equal(!paused, ManagerSingleton<InputHandler>.Instance.AcceptingInput);
    }

    [Fact]
    public void LoadLogsAndPatchesTheGame()
    {
        Assert.True(Harmony.HasAnyPatches(MyPluginInfo.PLUGIN_GUID));
        // GetAllPatchedMethods counts every Harmony instance's patches in the process, not only
        // this plug-in's.
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
        Assert.Contains("[Info: Silk Song Death Swap] Plugin SilkSongDeathSwap is loaded!", LoadLog);
    }

    [Fact]
    public void ContinueStartsPlayAndTheListener()
    {
        ContinueGame();

        Assert.True(Plugin.gameStarted);
        Assert.Equal("ACK", SendToPlugin("hello"));
    }

    [Fact]
    public async Task DeathSendsResumeToTheCompanionAndPauses()
    {
        // Stands in for the companion: accepts one connection, reads one message and answers ACK.
        var companion = new TcpListener(IPAddress.Loopback, 5001);
        companion.Start();
        var received = Task.Run(() =>
        {
            using var client = companion.AcceptTcpClient();
            var buffer = new byte[1024];
            string message = Encoding.UTF8.GetString(buffer, 0, client.GetStream().Read(buffer));
            client.GetStream().Write(Encoding.UTF8.GetBytes("ACK"));
            return message;
        });
        try
        {
            // Neither a death before Continue nor clearing the flag during play pauses the game.
            Game.RespawningHero = true;
            AssertPaused(false);
            ContinueGame();
            Game.RespawningHero = false;
            AssertPaused(false);

            Game.RespawningHero = true;

            Assert.Equal("resume_game", await received);
            Assert.Contains("Received from Hollow Knight: ACK", Log.ToString());
            AssertPaused(true);
        }
        finally
        {
            // Stopped even on failure so port 5001 is free and refuses connections in later tests.
            companion.Stop();
        }
    }

    [Fact]
    public void DeathWithoutCompanionLogsTheErrorAndStillPauses()
    {
        ContinueGame();

        Game.RespawningHero = true;

        // With nothing on port 5001 the send fails, yet the death still pauses.
        Assert.Contains("TCP Error", Log.ToString());
        AssertPaused(true);
    }

    [Fact]
    public void F6PausesAndResumesOnlyDuringPlay()
    {
        // Before Continue, F6 changes nothing.
        Frame(KeyCode.F6);
        AssertPaused(false);
        ContinueGame();
        // Cleared so the final check shows that resuming by F6 sets full screen again.
        Screen.fullScreen = false;

        Frame(KeyCode.F6);
        AssertPaused(true);
        Frame();
        AssertPaused(true);
        Frame(KeyCode.F6);

        AssertPaused(false);
        Assert.True(Screen.fullScreen);
    }

    [Fact]
    public void InventoryIsRefusedOnlyWhilePaused()
    {
        ContinueGame();
        Assert.True(HeroController.instance.CanOpenInventory());

        Game.RespawningHero = true;
        Assert.False(HeroController.instance.CanOpenInventory());
        // F6 resumes a pause caused by death, and a second F6 pauses again.
        Frame(KeyCode.F6);
        AssertPaused(false);
        Assert.True(HeroController.instance.CanOpenInventory());
        Frame(KeyCode.F6);
        Assert.False(HeroController.instance.CanOpenInventory());
    }

    [Fact]
    public void CompanionCommandsPauseAndResumeAndAreAcknowledged()
    {
        ContinueGame();

        // Each command takes effect in the next frame, on the main thread.
        Assert.Equal("ACK", SendToPlugin("pause_game"));
        // The listener thread acknowledges before any Update, so nothing changes until the next
        // frame.
        AssertPaused(false);
        Frame();
        AssertPaused(true);
        Assert.False(HeroController.instance.CanOpenInventory());
        // An unknown command is acknowledged too and leaves the pause as it is.
        Assert.Equal("ACK", SendToPlugin("hello"));
        Frame();
        AssertPaused(true);
        Assert.Equal("ACK", SendToPlugin("resume_game"));
        Frame();
        AssertPaused(false);
    }

    [Fact]
    public void ReturnToMenuStopsPlayAndFreesThePort()
    {
        ContinueGame();
        Assert.Equal("ACK", SendToPlugin("hello"));

        Game.ReturnToMainMenu(false, null, false, false);

        Assert.False(Plugin.gameStarted);
        // Connection is refused once the listener has closed.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5002));
        // After returning to the menu, neither death nor F6 pauses.
        Game.RespawningHero = true;
        Frame(KeyCode.F6);
        AssertPaused(false);
    }
}
