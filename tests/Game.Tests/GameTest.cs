/*
 * Base class for the scene tests. Each test gets a reset engine, a fresh BackendServer and a log
 * capture, and Dispose undoes the capture, the login inspector hook and the server. Arrive
 * prepares an account directly through ApiService and writes the wanted progress into its tool
 * instance. It then clears the token, starts the game and logs in through the login screen like a
 * player. The remaining helpers read text, localized strings and the backend state, and wrap
 * repeated input sequences such as opening the terminal or linking map nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using Play;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>Ein Spiel aus play/ gegen den Backend-Stand-in im Prozess, gespielt über die API des Konsolen-Spielers.</summary>
    public abstract class GameTest : IDisposable
    {
        private protected BackendServer server;
        /// <summary>
        /// Guarded by its lock both in the sink and in Logged.
        /// </summary>
        protected readonly List<string> log = new List<string>();
        /// <summary>
        /// The sink in place before the test, captured by the field initializer. It is restored in
        /// Dispose and still called for every line.
        /// </summary>
        protected readonly Action<LogType, string> sink = Debug.Sink;

        protected GameTest()
        {
            Frames.Fresh();
            // Clears any session left by an earlier test.
            ToolSessionData.Instance = null;
            // Uses the first available locale so that T returns the same strings in every test.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];
            Debug.Sink = (type, line) => { lock (log) log.Add(line); sink(type, line); };
            server = new BackendServer();
            // Wie ein frischer Start von Unity (Domain Reload): kein Tutorial läuft noch, kein Manager eines früheren Spiels bleibt stehen.
            typeof(TutorialManager).GetProperty(nameof(TutorialManager.IsTutorialActive)).SetValue(null, false);
            // Clears, through reflection, any RENRIREN manager set by an earlier game.
            typeof(RENRIRENManager).GetProperty(nameof(RENRIRENManager.Instance)).SetValue(null, null);
        }

        public void Dispose()
        {
            Debug.Sink = sink;
            // Removes the inspector hook so that a later game start does not reuse this server's
            // URL.
            LoginScreen.TestSessionInspector = null;
            server.Dispose();
        }

        /// <summary>Startet das Spiel wie `dotnet run --project play`, der TestSessionManager im Inspector auf diesen Server gestellt.</summary>
        protected void StartGame(string scene = "LoginScreen", Action<TestSessionManager> inspector = null)
        {
            LoginScreen.TestSessionInspector = t =>
            {
                // Aims the session manager at this test's server, then applies the caller's extra
                // settings.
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

        /// <summary>Ein Konto mit diesem Fortschritt auf dem Backend; dann eingeloggt, bis die Welt bereit ist.</summary>
        protected void Arrive(string name, Action<FullToolInstanceDto> progress = null)
        {
            Register(name);
            // Logs in through ApiService only to get a token for the setup calls below.
            BaseApiClient.Instance.JwtToken = Frames.Await(() => ApiService.Instance.LoginAsync(new LoginDto { UsernameOrEmail = name, Password = "geheim1" })).Token;
            Assert.True(Frames.Await(() => ApiService.Instance.CreateDefaultToolInstanceAsync()));
            var dto = CurrentInstance();
            // Sets the guide to Tiger before the progress callback, which may override it.
            dto.Guide.Type = GuideEnum.Tiger;
            progress?.Invoke(dto);
            Assert.True(Frames.Await(() => ApiService.Instance.UpdateToolInstanceAsync(dto)));
            // The token is cleared so that the game logs in on its own through the login screen.
            BaseApiClient.Instance.JwtToken = "";
            StartGame();
            LogIn(name);
            // Ready means the Tool scene is active and ToolInstanceManager reports IsReady.
            Assert.True(Player.WaitUntil(() => Scene == "Tool" && ToolInstanceManager.IsReady));
            Player.Wait(1f); // die Auslöser werden 0,5 s nach der Initialisierung scharf
        }

        /// <summary>
        /// Sets only the player's position in the DTO; the saved instance changes on the next
        /// update.
        /// </summary>
        protected static void PlaceAt(FullToolInstanceDto dto, float x, float y, float z) =>
            dto.PlayerPosition.Position = new SerializableVector3(x, y, z);

        /// <summary>
        /// Also false when the object is not found.
        /// </summary>
        protected static bool Active(string path) => Player.Find(path)?.activeInHierarchy == true;
        protected static string Title => Text("TutorialCanvas/DialogueAnchor/DialogBox/Title");

        /// <summary>
        /// Presses Space until no tutorial is active, and does not return while one stays active.
        /// </summary>
        protected static void SkipTutorial()
        {
            while (TutorialManager.IsTutorialActive) Player.Key(KeyCode.Space);
        }

        protected static void TalkTo(string guide)
        {
            Assert.True(Player.Goto(guide));
            Assert.True(Player.Look(guide));
            // The E prompt must show before E is pressed.
            Assert.True(Active("PressE"));
            Player.Key(KeyCode.E);
            Assert.True(Player.WaitUntil(() => TutorialManager.IsTutorialActive));
        }

        /// <summary>Neu anmelden, wie nach einem neuen Start des Spiels, bis die Welt bereit ist.</summary>
        protected void LogInAgain(string name)
        {
            // Starts from a reset engine and no session data, as after a restart, while the
            // backend keeps the account.
            Frames.Fresh();
            ToolSessionData.Instance = null;
            typeof(TutorialManager).GetProperty(nameof(TutorialManager.IsTutorialActive)).SetValue(null, false);
            StartGame();
            LogIn(name);
            Assert.True(Player.WaitUntil(() => Scene == "Tool" && ToolInstanceManager.IsReady));
            Player.Wait(1f);
        }

        protected static FullHoloMapDto Map => RENRIRENManager.Instance.CurrentMap;

        /// <summary>
        /// Ein Spieler nach Raum 4 (zwei Kollaborateure) vor dem Terminal, mit allen RENRIREN-Tutorials durch oder keinem;
        /// E öffnet es.
        /// </summary>
        protected void AtTerminal(string name, bool tutorialsDone = true)
        {
            // The two collabs and the position put the player in room 4, in front of the terminal.
            Arrive(name, dto =>
            {
                dto.Principle3TutorialFinished = dto.Principle3Tutorial2Finished = dto.Principle4TutorialFinished = dto.Principle4CanvasActive = true;
                dto.RenrirenTutorial1Finished = dto.RenrirenTutorial2Finished = dto.RenrirenTutorial3Finished = dto.RenrirenTutorial3_1Finished = tutorialsDone;
                dto.RenrirenTutorial4Finished = dto.RenrirenTutorial5Finished = dto.RenrirenTutorial6Finished = dto.RenrirenTutorial6_1Finished = tutorialsDone;
                dto.RenrirenTutorial7Finished = dto.RenrirenTutorial8Finished = dto.RenrirenTutorial9Finished = dto.RenrirenTutorial10Finished = tutorialsDone;
                dto.Collabs.Add(new Collab { Name = "Berta", MaterialName = "Blue" });
                dto.Collabs.Add(new Collab { Name = "Carl", MaterialName = "Red" });
                PlaceAt(dto, 1.76f, 3f, 10.83f);
                dto.Guide.GuidePosition.Position = new SerializableVector3(-3.6f, 3f, 11.4f);
            });
            OpenTerminal();
        }

        /// <summary>Schaut aufs Terminal und öffnet es mit E, bis die Map geladen und ihre Knoten gebaut sind.</summary>
        protected static void OpenTerminal()
        {
            Player.Look("Terminal");
            Player.Key(KeyCode.E);
            // The map counts as built once it is loaded and a node is active exactly when the map
            // has roles.
            Assert.True(Player.WaitUntil(() => Map != null && Active("MapNode(Clone)") == (Map.Roles.Count > 0)));
        }

        protected static void Place(string entry, string pixel, string role)
        {
            // Dragging an entry onto a pixel opens the role prompt, which receives the typed name.
            Player.Drag(entry, pixel);
            Player.Type("RolePrompt/Panel/InputField", role);
            Player.Click("RolePrompt/Panel/ConfirmButton");
        }

        protected static void Link(string from, string to, string label, bool formal = true)
        {
            // A right click on the source starts the flow and a left click on the target ends it.
            // The toggle is clicked only for informal flows.
            Player.Click(from, PointerEventData.InputButton.Right);
            Player.Click(to);
            Player.Type("FlowPrompt/Panel/InputField", label);
            if (!formal) Player.Click("FormalToggle");
            Player.Click("FlowPrompt/Panel/ConfirmButton");
        }
    }
}
