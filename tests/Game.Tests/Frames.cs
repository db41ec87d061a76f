using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Treibt die Frames des Engine-Stand-ins, wie der Konsolen-Spieler es tut.</summary>
    internal static class Frames
    {
        /// <summary>Leert die Engine und legt PlayerPrefs in einen frischen Ordner.</summary>
        public static void Fresh()
        {
            // A new GUID folder per call, so files and PlayerPrefs from earlier tests are never
            // seen.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid()));
            Engine.Reset();
        }

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++) Engine.Frame();
        }

        /// <summary>Läuft Frames wie der Konsolen-Spieler, bis die Bedingung gilt (höchstens seconds Sekunden).</summary>
        public static void Until(Func<bool> condition, double seconds = 10)
        {
            // WaitUntil returns false on timeout. The throw makes the test fail at this spot
            // instead of further on.
            if (!ConsolePlayer.Player.WaitUntil(condition, (float)seconds)) throw new TimeoutException("condition not met in time");
        }

        /// <summary>Startet asynchronen Spielcode auf dem Hauptthread-Kontext und läuft Frames bis zu seinem Ende.</summary>
        public static T Await<T>(Func<Task<T>> start, double seconds = 10)
        {
            Task<T> task = null;
            // The call is started inside Engine.Run so the game code runs on the main-thread
            // context that the frames drive.
            Engine.Run(() => task = start());
            Until(() => task.IsCompleted, seconds);
            // Reached only after completion, so it never blocks. It rethrows the task's exception
            // unwrapped, the same type that Assert.Throws<Exception> expects.
            return task.GetAwaiter().GetResult();
        }
    }
}
