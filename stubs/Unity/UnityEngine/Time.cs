// Stand-in for the Unity engine: Time (a fixed 1/60 s of game time per frame) and Debug (log lines to a sink).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class Time
    {
        public const float FrameSeconds = 1f / 60f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => FrameSeconds;
        /// <summary>
        /// The default is 1/60 s here, while Unity's default fixed timestep is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = FrameSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;

        internal static void Advance(int frame)
        {
            frameCount = frame;
            // Each frame adds exactly 1/60 s times timeScale (1/120 s at 0.5), unlike Unity, which
            // measures the real frame time.
            deltaTime = FrameSeconds * timeScale;
            time += deltaTime;
            unscaledTime += FrameSeconds;
        }

        internal static void Reset() { time = unscaledTime = deltaTime = 0f; frameCount = 0; timeScale = 1f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Wohin die Log-Zeilen gehen; die Konsole ohne Rich-Text-Tags, bis jemand anderes sich einträgt.</summary>
        public static Action<LogType, string> Sink = (type, line) => Console.WriteLine(type == LogType.Log ? line : $"[{type}] {line}");

        private static readonly Regex Tags = new Regex("<[^<>]+>");

        public static string StripTags(string text) => Tags.Replace(text ?? string.Empty, string.Empty);

        private static void Write(LogType type, object message)
        {
            if (type == LogType.Error || type == LogType.Exception) Engine.ErrorCount++;
            Sink?.Invoke(type, StripTags(message?.ToString() ?? "Null"));
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped, whereas Unity uses it to link the console entry to that
        /// object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));

        // Linien im Szenenfenster: ohne Renderer nichts zu zeichnen.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }
}
