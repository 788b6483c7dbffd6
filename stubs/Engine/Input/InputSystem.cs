// Stand-in for Unity Input System: Keyboard with key controls, Key, InputAction; a driver presses keys for one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, F7 = 100, F8 = 101 }

    public class InputControl { }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool down, held;
        public bool isPressed => held || down;
        public bool wasPressedThisFrame => down;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var c)) keys[key] = c = new KeyControl(key); return c; } }
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];

        // Driver: the key reads as pressed (and wasPressedThisFrame) until the end of the next engine step.
        public static void Press(Key key) => current[key].down = true;
        // Driver: holds or releases a key across frames.
        public static void Hold(Key key, bool held) => current[key].held = held;

        internal static void EndFrame() { foreach (var c in current.keys.Values) c.down = false; }
    }

    public sealed class InputAction
    {
        public string name { get; }
        object value;
        public InputAction(string name = null) { this.name = name; }
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        public bool IsPressed() => value is bool b ? b : value is float f && f > 0.5f;
        // Driver: sets what ReadValue returns.
        public void Set(object value) => this.value = value;
    }
}
