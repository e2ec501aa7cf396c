// Stand-in for the Unity engine: time, keyboard input, application focus, and the engine's own
// frame loop (EngineLoop), which hosts call to run frames at a fixed 50 fps.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    // Unity's key codes, as far as anyone here presses them.
    public enum KeyCode
    {
        None = 0, F8 = 289
    }

    public static class Input
    {
        static HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        // The host's key press: it reads as down during the next frame only.
        public static void PressKey(KeyCode key) { pressed.Add(key); }

        internal static void BeginFrame()
        {
            (down, pressed) = (pressed, down);
            pressed.Clear();
        }
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    // One frame: Time advances, then Update, one fixed step (FixedUpdate and the physics),
    // LateUpdate and OnGUI go to the live, enabled behaviours on active objects, in Unity's order.
    public static class EngineLoop
    {
        const float FrameTime = 0.02f;

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
        }

        public static void Frame()
        {
            Time.unscaledTime += FrameTime;
            Time.time += FrameTime * Time.timeScale;
            Time.deltaTime = FrameTime * Time.timeScale;
            Input.BeginFrame();
            Pass("Update");
            if (Time.timeScale > 0f)
            {
                Pass("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Pass("LateUpdate");
            GUI.BeginPass();
            Pass("OnGUI");
        }

        // The behaviours are taken before the pass, so adding or destroying during it is safe;
        // one destroyed or disabled meanwhile is skipped.
        static void Pass(string message)
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Live)
            {
                foreach (Component c in go.Components)
                {
                    if (c is MonoBehaviour b)
                    {
                        behaviours.Add(b);
                    }
                }
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.isActiveAndEnabled || !b.Awoken)
                {
                    continue;
                }
                // Start comes once, before the first other message the behaviour gets.
                if (!b.Started)
                {
                    b.Started = true;
                    b.Send("Start");
                    if (!b.isActiveAndEnabled)
                    {
                        continue;
                    }
                }
                b.Send(message);
            }
        }
    }
}
