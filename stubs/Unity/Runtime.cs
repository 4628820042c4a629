// Stand-in for the Unity engine (UnityEngine: Time, Screen, Application, Input, KeyCode, Cursor,
// Debug, LayerMask) plus FrameRunner, written for HUD Plus's build and tests; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds the global clock, screen size, language, cursor, log and input state as static fields
    /// that only FrameRunner and test code change. FrameRunner.Step advances Time and moves queued
    /// key presses, releases and scroll into Input. It then runs Start, Update, coroutines and
    /// LateUpdate over a snapshot of Registry's behaviours, regenerates text meshes and flushes
    /// destroys. It clears the one-frame input sets even when a callback throws. Reset returns
    /// every piece of this global state to its starting values.
    /// </summary>
    public static class Time
    {
        internal static double timeD, unscaledD, realtimeD;
        internal static float dtScaled, dtUnscaled;
        internal static int frames;
        private static float scale = 1f;

        public static float time => (float)timeD;
        public static float unscaledTime => (float)unscaledD;
        /// <summary>
        /// Advances only through Time.Advance by the dt given to FrameRunner.Step, unlike Unity,
        /// where it follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtimeD;
        public static float deltaTime => dtScaled;
        public static float unscaledDeltaTime => dtUnscaled;
        public static int frameCount => frames;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Advance(float dt)
        {
            dtUnscaled = dt;
            dtScaled = dt * scale;
            unscaledD += dt;
            realtimeD += dt;
            timeD += dtScaled;
            frames++;
        }

        internal static void Reset()
        {
            timeD = unscaledD = realtimeD = 0;
            dtScaled = dtUnscaled = 0f;
            frames = 0;
            scale = 1f;
        }
    }

    public static class Screen
    {
        private static int w = 1920, h = 1080;
        public static int width => w;
        public static int height => h;

        /// <summary>Takes effect at once (tests use it to change the screen size).</summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The fullscreen argument is ignored in this stub, whereas Unity switches the display
            // mode.
            w = Math.Max(1, width);
            h = Math.Max(1, height);
        }

        internal static void Reset() { w = 1920; h = 1080; }
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English,
        Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian,
        Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian,
        Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified,
        ChineseTraditional, Unknown
    }

    public static class Application
    {
        internal static SystemLanguage language = SystemLanguage.English;
        public static SystemLanguage systemLanguage => language;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Setting lockState only stores the value here, whereas Unity hides and locks the cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogWarning(object message) => Console.Out.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public struct LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Only the built-in layers 0 to 5 have names in this stub, and every other layer gives an
        /// empty string, whereas Unity returns the user-defined layer names from the project
        /// settings.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] : "";
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>The legacy input manager, fed by FrameRunner (Press / Hold / Scroll / MoveMouse).</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static Vector2 scroll;
        internal static Vector3 mouse;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static Vector2 mouseScrollDelta => scroll;
        public static Vector3 mousePosition => mouse;
    }

    /// <summary>
    /// Not Unity API: drives this stand-in engine one frame at a time for tests and the example
    /// program (time, Start / Update / coroutines / LateUpdate, deferred destroys, input).
    /// </summary>
    public static class FrameRunner
    {
        private static readonly List<KeyCode> pendingDown = new List<KeyCode>(), pendingUp = new List<KeyCode>();
        private static readonly List<KeyCode> autoRelease = new List<KeyCode>();
        private static Vector2 pendingScroll;

        internal static bool InFrame { get; private set; }

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            if (InFrame) throw new InvalidOperationException("FrameRunner.Step called from inside a frame");
            InFrame = true;
            try
            {
                Time.Advance(dt);
                BeginInput();

                foreach (var b in Registry.behaviours.ToArray())
                {
                    if (b.started || !b.isActiveAndEnabled || !b.awoken) continue;
                    b.started = true;
                    Registry.Call(b, "Start");
                }
                foreach (var b in Registry.behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Registry.Call(b, "Update");
                foreach (var b in Registry.behaviours.ToArray())
                    if (!b.destroyed && b.routines.Count > 0) b.StepCoroutines();
                foreach (var b in Registry.behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Registry.Call(b, "LateUpdate");

                // "Rendering": texts regenerate their layout, as TextMeshPro does before drawing.
                TMPro.TMP_Text.UpdateAllMeshes();
                Registry.FlushDestroys();
            }
            finally
            {
                InFrame = false;
                Input.down.Clear();
                Input.up.Clear();
                Input.scroll = Vector2.zero;
            }
        }

        public static void Run(int frames, float dt = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        public static void RunSeconds(float seconds, float dt = 1f / 60f)
        {
            int n = (int)Math.Ceiling(seconds / dt - 1e-4);
            Run(Math.Max(0, n), dt);
        }

        /// <summary>For tests: back to an empty world at time 0.</summary>
        public static void Reset()
        {
            Registry.Reset();
            SceneManagement.SceneManager.ResetScenes();
            TMPro.TMP_Text.ResetAll();
            TMPro.TMP_Settings.Reset();
            Time.Reset();
            Screen.Reset();
            Application.language = SystemLanguage.English;
            Cursor.lockState = CursorLockMode.None;
            Random.Reseed(0);
            Input.held.Clear(); Input.down.Clear(); Input.up.Clear();
            Input.scroll = Vector2.zero; Input.mouse = Vector3.zero;
            pendingDown.Clear(); pendingUp.Clear(); autoRelease.Clear(); releaseNow.Clear();
            pendingScroll = Vector2.zero;
        }

        /// <summary>The key goes down in the next frame and is released (GetKeyUp) the frame after.</summary>
        public static void Press(KeyCode key) { pendingDown.Add(key); autoRelease.Add(key); }

        /// <summary>The key goes down (or up) in the next frame and stays so.</summary>
        public static void Hold(KeyCode key, bool down)
        {
            if (down) pendingDown.Add(key); else pendingUp.Add(key);
        }

        /// <summary>Input.mouseScrollDelta for the next frame.</summary>
        public static void Scroll(Vector2 delta) => pendingScroll += delta;

        public static void MoveMouse(Vector2 screenPos) => Input.mouse = new Vector3(screenPos.x, screenPos.y, 0f);

        /// <summary>Not Unity API: what Application.systemLanguage reports.</summary>
        public static void SetSystemLanguage(SystemLanguage language) => Application.language = language;

        private static readonly List<KeyCode> releaseNow = new List<KeyCode>();

        private static void BeginInput()
        {
            // Keys pressed with Press last frame come up now.
            foreach (var k in releaseNow) if (Input.held.Remove(k)) Input.up.Add(k);
            releaseNow.Clear();
            foreach (var k in pendingUp) if (Input.held.Remove(k)) Input.up.Add(k);
            pendingUp.Clear();
            foreach (var k in pendingDown) if (Input.held.Add(k)) Input.down.Add(k);
            pendingDown.Clear();
            releaseNow.AddRange(autoRelease);
            autoRelease.Clear();
            Input.scroll = pendingScroll;
            pendingScroll = Vector2.zero;
        }
    }
}
