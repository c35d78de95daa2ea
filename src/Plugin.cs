/*
 * Pauses and resumes the game in step with a companion process over local TCP. On a death, the
 * patches send resume_game to port 5001 and pause this game. Finishing a continue-game load starts
 * a background listener on port 5002, and returning to the menu stops it. The listener turns
 * pause_game and resume_game messages into actions that Update runs on the main thread, and F6
 * toggles the same pause by hand. gameStarted and gamePaused are static state shared with the
 * patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace SilkSongSwitcher
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the patch classes and the listener thread can log; Awake sets it before
        /// anything else uses it.
        /// </summary>
        internal static ManualLogSource Logger;
        private Harmony _harmony;

        /// <summary>
        /// True from a finished continue-game load until a return to the main menu; it gates death
        /// handling and the F6 key.
        /// </summary>
        public static bool gameStarted = false;
        /// <summary>
        /// The inventory patch reads this to keep the inventory shut while paused.
        /// </summary>
        public static bool gamePaused = false;

        // Listener thread variables
        private static Thread listenerThread;
        /// <summary>
        /// Volatile because the listener thread polls it while the main thread clears it to end the
        /// loop.
        /// </summary>
        private static volatile bool keepListening = true;

        // Companion commands wait here for Update, as the engine can only be called from the main
        // thread.
        private static readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

        private void Awake()
        {
            // Store the logger
            Logger = base.Logger;
            Logger.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");

            // Initialize and apply Harmony patches
            _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            // Applies every Harmony patch class in this assembly, including the GameManager and
            // HeroController ones.
            _harmony.PatchAll();
        }

        private void Update()
        {
            // Drains all queued commands each frame, so a received message takes effect on the
            // next Update.
            while (mainThreadActions.TryDequeue(out Action action))
            {
                action();
            }

            if (Input.GetKeyDown(KeyCode.F6) && gameStarted)
            {
                // Toggle pause/resume using F6
                if (gamePaused)
                {
                    Logger.LogInfo("F6 pressed: Resuming game.");
                    ResumeGame();
                }
                else
                {
                    Logger.LogInfo("F6 pressed: Pausing game.");
                    PauseGame();
                }
            }
        }

        /// <summary>
        /// Does nothing when no hero exists; pausing then still freezes time and audio, but input
        /// stays live.
        /// </summary>
        private static void EnableControl(bool enable)
        {
            HeroController instance = HeroController.instance;

            if (instance != null)
            {
                if (enable)
                {
                    instance.RegainControl();
                    ManagerSingleton<InputHandler>.Instance.StartAcceptingInput();
                }
                else
                {
                    instance.RelinquishControl();
                    ManagerSingleton<InputHandler>.Instance.StopAcceptingInput();
                }
            }
        }

        public static void PauseGame()
        {
            // A time scale of 0 stops scaled updates and physics; audio is paused separately
            // because it ignores time scale.
            Time.timeScale = 0f;
            AudioListener.pause = true;
            EnableControl(false);
            gamePaused = true;
        }

        public static void ResumeGame()
        {
            Time.timeScale = 1f;
            AudioListener.pause = false;
            // Forces fullscreen and un-minimizes this game's window so play returns to a full
            // window.
            Screen.fullScreen = true;
            WinAPI.RestoreWindow();
            EnableControl(true);
            gamePaused = false;
        }

        public static void SendMessageToHollowKnight(string message)
        {
            try
            {
                // Opens a fresh connection per message and blocks the calling thread until the
                // companion replies. Failures are only logged, so the death patch still pauses
                // afterwards.
                using (TcpClient client = new TcpClient("127.0.0.1", 5001))
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    stream.Write(data, 0, data.Length);

                    byte[] buffer = new byte[1024];
                    // A single read of up to 1024 bytes: a longer reply is cut off, and a closed
                    // connection gives an empty string.
                    int bytesRead = stream.Read(buffer, 0, buffer.Length);
                    string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                    Logger.LogInfo("Received from Hollow Knight: " + response);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("TCP Error: " + ex.Message);
            }
        }

        public static void StartListeningToHollowKnight()
        {
            // Reset first, because a previous stop leaves it false and the new loop would
            // otherwise exit at once.
            keepListening = true;
            listenerThread = new Thread(ListenForHollowKnightMessages);
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        public static void StopListeningToHollowKnight()
        {
            keepListening = false;
            // Waits until the loop sees the flag, which can take one 100 ms sleep plus any read in
            // progress; it is a no-op if no listener was ever started.
            listenerThread?.Join();
        }

        private static void ListenForHollowKnightMessages()
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 5002);
                listener.Start();
                Logger.LogInfo("Listening for Hollow Knight messages on port 5002...");

                while (keepListening)
                {
                    // Polling Pending instead of blocking in AcceptTcpClient lets the loop recheck
                    // keepListening between connections.
                    if (listener.Pending())
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            byte[] buffer = new byte[1024];
                            // One read per connection, so each connection carries a single
                            // command.
                            int bytesRead = stream.Read(buffer, 0, buffer.Length);

                            if (bytesRead > 0)
                            {
                                string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                                Logger.LogInfo("Received from Hollow Knight: " + message);

                                // Exact match: extra bytes such as a trailing newline leave the
                                // message unmatched, yet it is still acknowledged.
                                if (message == "resume_game")
                                {
                                    // Queued rather than called, because engine objects must be
                                    // used from the main thread.
                                    mainThreadActions.Enqueue(ResumeGame);
                                }
                                if (message == "pause_game")
                                {
                                    mainThreadActions.Enqueue(PauseGame);
                                }

                                // Acknowledge the message
                                byte[] response = Encoding.UTF8.GetBytes("ACK");
                                stream.Write(response, 0, response.Length);
                            }
                        }
                    }

                    // The 100 ms pause bounds both accept latency and how long a stop has to wait.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Logger.LogInfo("TCP Listen Error: " + ex.Message);
            }
            finally
            {
                // Releases port 5002 so a later start can bind it again.
                listener?.Stop();
            }
        }
    }
}
