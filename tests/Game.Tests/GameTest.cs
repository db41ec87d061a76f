using System;
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using Play;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Ein Spiel aus play/ gegen den Backend-Stand-in im Prozess, gespielt über die API des Konsolen-Spielers.</summary>
    public abstract class GameTest : IDisposable
    {
        private protected BackendServer server;
        protected readonly List<string> log = new List<string>();
        protected readonly Action<LogType, string> sink = Debug.Sink;

        protected GameTest()
        {
            Frames.Fresh();
            ToolSessionData.Instance = null;
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];
            Debug.Sink = (type, line) => { lock (log) log.Add(line); sink(type, line); };
            server = new BackendServer();
        }

        public void Dispose()
        {
            Debug.Sink = sink;
            LoginScreen.TestSessionInspector = null;
            server.Dispose();
        }

        /// <summary>Startet das Spiel wie `dotnet run --project play`, der TestSessionManager im Inspector auf diesen Server gestellt.</summary>
        protected void StartGame(string scene = "LoginScreen", Action<TestSessionManager> inspector = null)
        {
            LoginScreen.TestSessionInspector = t =>
            {
                t.Set("backendTarget", TestSessionManager.BackendTarget.Custom).Set("customBackendUrl", server.Url);
                inspector?.Invoke(t);
            };
            Program.RegisterScenes();
            Player.Start(scene, typeof(AuthManager).Assembly);
        }

        protected static string T(string key) => LocalizationSettings.StringDatabase.GetLocalizedString("UI", key);
        protected static string Text(string path) => Player.Get<TMP_Text>(path).text;
        protected static string Scene => SceneManager.GetActiveScene().name;
        protected bool Logged(string part) { lock (log) return log.Any(l => l.Contains(part)); }

        protected static void Register(string name) =>
            Assert.True(Frames.Await(() => ApiService.Instance.RegisterAsync(new RegisterDto { Username = name, Email = name + "@example.org", Password = "geheim1" })).success);

        protected static void LogIn(string name, string password = "geheim1")
        {
            Player.Type("Login/UsernameField", name);
            Player.Type("Login/PasswordField", password);
            Player.Click("Login/LoginButton");
        }

        protected static FullToolInstanceDto CurrentInstance() => Frames.Await(() => ApiService.Instance.GetCurrentToolInstanceAsync());
    }
}
