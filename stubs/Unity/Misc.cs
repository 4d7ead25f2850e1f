// Stand-in for Unity's events, UI images, the Input System keyboard and the AI namespace.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        /// <summary>
        /// Defaults to false here. Unity's Graphic starts with raycastTarget set to true.
        /// </summary>
        public bool raycastTarget;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace UnityEngine.AI
{
    /// <summary>Enemies' navigation agent; nothing navigates here, it keeps the namespace the mod imports.</summary>
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// A subset of Unity's keys in a different order, so the numbers don't match Unity's Key
        /// enum.
        /// </summary>
        None, Space, Enter, Tab, Escape, Backspace, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class KeyControl
    {
        internal int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl();
                return k;
            }
        }

        /// <summary>Stand-in only: the player presses the key, which reads as pressed during the next frame.</summary>
        public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
    }

    public class InputAction
    {
        public struct CallbackContext { }
    }
}
