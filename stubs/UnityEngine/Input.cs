// Stand-in for UnityEngine.Input: written from the plug-in's calls. The host presses and releases keys
// and mouse buttons and moves the mouse through the stand-in-only Press/Release/PressMouse/ReleaseMouse/
// SetMousePosition/SetScroll; a press or release shows as Down/Up during the next frame the host runs.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private sealed class KeyState
        {
            public bool Held;
            public int DownFrame = -1;
            public int UpFrame = -1;
        }

        private static readonly Dictionary<KeyCode, KeyState> Keys = new Dictionary<KeyCode, KeyState>();

        public static Vector3 mousePosition { get; private set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKey(KeyCode key)
        {
            return Keys.TryGetValue(key, out KeyState state) && state.Held;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Keys.TryGetValue(key, out KeyState state) && state.DownFrame == Time.frameCount;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return Keys.TryGetValue(key, out KeyState state) && state.UpFrame == Time.frameCount;
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(MouseKey(button));
        }

        public static bool GetMouseButtonUp(int button)
        {
            return GetKeyUp(MouseKey(button));
        }

        // Stand-in only: the key goes down now and reads as GetKeyDown during the next frame.
        public static void Press(KeyCode key)
        {
            KeyState state = State(key);
            if (state.Held)
            {
                return;
            }
            state.Held = true;
            state.DownFrame = Time.frameCount + 1;
        }

        // Stand-in only: the key goes up now and reads as GetKeyUp during the next frame.
        public static void Release(KeyCode key)
        {
            KeyState state = State(key);
            if (!state.Held)
            {
                return;
            }
            state.Held = false;
            state.UpFrame = Time.frameCount + 1;
        }

        // Stand-in only: mouse button 0 left, 1 right, 2 middle (also KeyCode.Mouse0 + button).
        public static void PressMouse(int button)
        {
            Press(MouseKey(button));
        }

        // Stand-in only.
        public static void ReleaseMouse(int button)
        {
            Release(MouseKey(button));
        }

        // Stand-in only: pixels from the bottom-left corner of the screen.
        public static void SetMousePosition(Vector3 position)
        {
            mousePosition = position;
        }

        // Stand-in only: the wheel's movement, kept until set again.
        public static void SetScroll(float delta)
        {
            mouseScrollDelta = new Vector2(0f, delta);
        }

        private static KeyState State(KeyCode key)
        {
            if (!Keys.TryGetValue(key, out KeyState state))
            {
                state = new KeyState();
                Keys[key] = state;
            }
            return state;
        }

        private static KeyCode MouseKey(int button)
        {
            return (KeyCode)((int)KeyCode.Mouse0 + button);
        }
    }
}
