// Stand-in for UnityEngine, TextMeshPro and Steamworks.NET, which can't be had outside the game: only the
// members that NoSharedMoney and the example host use, with plain bodies.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// A copy is named after its original, with "(Clone)" on the end.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class MonoBehaviour : Object { }

    public enum KeyCode { None, Tab }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// The host presses a key for the frame that follows; EndFrame lets go of it.
        public static void Press(KeyCode key) => _down.Add(key);
        public static void EndFrame() => _down.Clear();
    }
}

namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
        public int caretPosition;
        public int stringPosition;
    }

    public class TextMeshProUGUI
    {
        public string text = "";
    }
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }
}
