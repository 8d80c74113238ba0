// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// Input, key codes, time and the application: state that the host sets each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's values for the keys src names (F1..F10 are consecutive, as src relies on).
    public enum KeyCode
    {
        Tab = 9,
        Return = 13,
        Escape = 27,
        A = 97,
        D = 100,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }

    /// <summary>
    /// The host fills the public sets, dictionaries and setters below (stand-in additions) before
    /// each frame's Update, and calls ClearFrame after it.
    /// </summary>
    public class Input
    {
        /// <summary>Stand-in addition: keys held down this frame.</summary>
        public static readonly HashSet<KeyCode> KeysHeld = new HashSet<KeyCode>();

        /// <summary>Stand-in addition: keys pressed this frame.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>Stand-in addition: mouse buttons (0 left, 1 right, 2 middle) pressed this frame.</summary>
        public static readonly HashSet<int> MouseButtonsDown = new HashSet<int>();

        /// <summary>Stand-in addition: mouse buttons released this frame.</summary>
        public static readonly HashSet<int> MouseButtonsUp = new HashSet<int>();

        /// <summary>Stand-in addition: virtual buttons ("Cancel", "Submit", "Next", "Previous", "DoubleSpeed") held this frame.</summary>
        public static readonly HashSet<string> ButtonsHeld = new HashSet<string>();

        /// <summary>Stand-in addition: virtual buttons pressed this frame.</summary>
        public static readonly HashSet<string> ButtonsDown = new HashSet<string>();

        /// <summary>Stand-in addition: axis values ("Horizontal", "Vertical", "HorizontalKey", "VerticalKey"); missing axes read 0.</summary>
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        /// <summary>The characters typed this frame. The setter is a stand-in addition.</summary>
        public static string inputString { get; set; } = string.Empty;

        /// <summary>The mouse in pixels, (0,0) at the bottom left. The setter is a stand-in addition.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// Stand-in addition: forgets this frame's presses and releases (KeysDown, MouseButtonsDown,
        /// MouseButtonsUp, ButtonsDown) and inputString; held keys, buttons, axes and the mouse stay.
        /// </summary>
        public static void ClearFrame()
        {
            KeysDown.Clear();
            MouseButtonsDown.Clear();
            MouseButtonsUp.Clear();
            ButtonsDown.Clear();
            inputString = string.Empty;
        }

        public static bool GetKey(KeyCode key)
        {
            return KeysHeld.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return MouseButtonsDown.Contains(button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return MouseButtonsUp.Contains(button);
        }

        public static bool GetButton(string buttonName)
        {
            return ButtonsHeld.Contains(buttonName);
        }

        public static bool GetButtonDown(string buttonName)
        {
            return ButtonsDown.Contains(buttonName);
        }

        public static float GetAxis(string axisName)
        {
            float value;
            Axes.TryGetValue(axisName, out value);
            return value;
        }
    }

    public class Time
    {
        /// <summary>Seconds since the last frame. The setter is a stand-in addition for the host.</summary>
        public static float deltaTime { get; set; }
    }

    public class Application
    {
        /// <summary>Stand-in addition: set by Quit(), cleared by CancelQuit(); the host reads it.</summary>
        public static bool QuitRequested { get; set; }

        public static bool runInBackground { get; set; }

        public static void Quit()
        {
            QuitRequested = true;
        }

        public static void CancelQuit()
        {
            QuitRequested = false;
        }
    }
}
