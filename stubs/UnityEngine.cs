// Stand-in for the Unity engine: the members the plug-in calls, and the key the host says went down.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public enum KeyCode
    {
        F6
    }

    public static class Input
    {
        /// <summary>
        /// Set by the host to the key that went down in the current frame, and cleared after it.
        /// </summary>
        public static KeyCode? KeyDownThisFrame;

        public static bool GetKeyDown(KeyCode key)
        {
            return KeyDownThisFrame == key;
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;
    }

    public static class AudioListener
    {
        public static bool pause;
    }

    public static class Screen
    {
        public static bool fullScreen;
    }
}
