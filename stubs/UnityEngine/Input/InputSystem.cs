// Stand-in for the Unity engine API (Input System); not the engine. The player sets the state of the
// keys, buttons, pointer position and scroll before each frame (EngineLoop.RunFrame).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>The keyboard the game reads; the player may set another, or null.</summary>
        public static Keyboard current { get; set; } = new Keyboard();

        private readonly Dictionary<string, KeyControl> _keys;

        public Keyboard()
        {
            _keys = new[] { "space", "escape", "f1", "shift", "ctrl", "s", "v", "y", "z" }
                .ToDictionary(n => n, n => new KeyControl());
        }

        internal IEnumerable<KeyControl> keys => _keys.Values;
        public KeyControl spaceKey => _keys["space"];
        public KeyControl escapeKey => _keys["escape"];
        public KeyControl f1Key => _keys["f1"];
        public KeyControl shiftKey => _keys["shift"];
        public KeyControl ctrlKey => _keys["ctrl"];
        public KeyControl sKey => _keys["s"];
        public KeyControl vKey => _keys["v"];
        public KeyControl yKey => _keys["y"];
        public KeyControl zKey => _keys["z"];

        /// <summary>The key with this name (as above: "space", "escape", "f1", "shift", "ctrl", or a
        /// letter), or null; the layout is fixed.</summary>
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) =>
            displayName != null && _keys.TryGetValue(displayName.ToLowerInvariant(), out var key) ? key : null;
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; set; } = new Mouse();

        /// <summary>Pixels from the bottom left of the screen.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        /// <summary>This frame's wheel movement; back to zero after each frame.</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public sealed class InputSettings
    {
        public enum ScrollDeltaBehavior { UniformAcrossAllPlatforms, KeepPlatformSpecificInputRange }

        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; }
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();
    }

    /// <summary>Ends the input frame: pressed states become last frame's, scroll goes back to zero.</summary>
    internal static class InputDevices
    {
        public static void EndFrame()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
                foreach (var key in keyboard.keys) key.pressedLastFrame = key.isPressed;
            var mouse = Mouse.current;
            if (mouse == null) return;
            mouse.leftButton.pressedLastFrame = mouse.leftButton.isPressed;
            mouse.rightButton.pressedLastFrame = mouse.rightButton.isPressed;
            mouse.scroll.value = Vector2.zero;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressedLastFrame;

        /// <summary>Held down this frame; the player sets it.</summary>
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame => isPressed && !pressedLastFrame;
        public bool wasReleasedThisFrame => !isPressed && pressedLastFrame;
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        /// <summary>The player sets it.</summary>
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}
