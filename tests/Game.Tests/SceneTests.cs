/*
 * Plays login, registration, language switching, test sessions, quitting and guide selection in
 * the real scenes through the console player, against the BackendServer held in server. Each test
 * registers the accounts it needs, starts a scene, and then acts on elements by their path.
 * Outcomes that need a server reply are waited for through the scene name, a status text or a log
 * line. Engine.Reset between starts stands for a new launch of the game within one test. The last
 * theory checks that clickable elements stay on screen and do not overlap, and that no text lacks
 * a translation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConsolePlayer;
using Play;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Die Jobs 1-8 in den echten Szenen aus play/, gegen den Backend-Stand-in, gespielt wie an der Konsole.</summary>
    public class SceneTests : GameTest
    {
        /// <summary>
        /// The confirm field is filled last, and the mismatch check right after the fill shows that
        /// the status updates as the fields change, without a click.
        /// </summary>
        private static void FillRegister(string name, string email, string password, string confirm)
        {
            Player.Type("Register/UsernameField", name);
            Player.Type("Register/EmailField", email);
            Player.Type("Register/PasswordField", password);
            Player.Type("Register/ConfirmPasswordField", confirm);
        }

        [Fact]
        public void Job1_the_backend_target_points_the_game_at_its_server_and_is_kept_for_the_next_start()
        {
            Program.RegisterScenes();
            // Starting the login scene directly, without StartGame, leaves the client on the local
            // development URL.
            Player.Start("LoginScreen", typeof(AuthManager).Assembly);
            Assert.Equal(TestSessionManager.LocalDevelopmentUrl, BaseApiClient.Instance.BaseUrl);

            Engine.Reset();
            StartGame();
            Assert.Equal(server.Url, BaseApiClient.Instance.BaseUrl);

            // Nächster Start, eine Szene ohne TestSessionManager: der BeforeSceneLoad-Hook liest die gespiegelte Einstellung.
            Engine.Reset();
            // The URL is cleared so the check below proves that the next start sets it again
            // rather than keeping the old value.
            BaseApiClient.Instance.BaseUrl = "";
            Player.Start("GuideSelect", typeof(AuthManager).Assembly);
            Assert.Equal(server.Url, BaseApiClient.Instance.BaseUrl);
        }

        [Fact]
        public void Job2_login_refuses_empty_fields_and_a_wrong_password_then_loads_the_guide_selection()
        {
            Register("anna");
            StartGame();
            Player.Click("Login/LoginButton");
            // Empty fields are refused locally, so the status is there at once without waiting.
            Assert.Equal(T("login_empty_fields"), Text("Login/Status"));

            LogIn("anna", "falsch");
            // A wrong password needs a reply from the server, hence the wait.
            Assert.True(Player.WaitUntil(() => Text("Login/Status") == T("login_invalid_credentials")));

            // The email also works as the login name, and a brand-new account has no guide chosen
            // yet.
            LogIn("anna@example.org");
            Assert.True(Player.WaitUntil(() => Scene == "GuideSelect"));
            Assert.Equal(GuideEnum.None, ToolSessionData.Instance.Guide.Type);
        }

        [Fact]
        public void Job3_an_outdated_client_is_told_the_required_version_on_login_and_registration()
        {
            server.Dispose();
            // The replacement server demands version 2.0.0, so both login and registration must be
            // refused.
            server = new BackendServer("2.0.0");
            StartGame();
            // The expected text fills the placeholders, giving current 1.0.0 and required 2.0.0.
            string outdated = T("login_outdated_client").Replace("{current}", "1.0.0").Replace("{required}", "2.0.0");

            LogIn("anna");
            Assert.True(Player.WaitUntil(() => Text("Login/Status") == outdated));
            FillRegister("anna", "anna@example.org", "geheim1", "geheim1");
            Player.Click("Register/RegisterButton");
            Assert.True(Player.WaitUntil(() => Text("Register/Status") == outdated));
            Assert.Equal("LoginScreen", Scene);
        }

        [Fact]
        public void Job4_registration_refuses_empty_fields_a_mismatch_and_taken_names_then_logs_in_at_once()
        {
            Register("bert");
            StartGame();
            var button = Player.Get<Button>("Register/RegisterButton");
            // The register button starts disabled and stays disabled while the passwords differ.
            Assert.False(button.interactable);

            FillRegister("cara", "cara@example.org", "geheim1", "geheim2");
            Assert.Equal(T("register_password_mismatch"), Text("Register/Status"));
            Assert.False(button.interactable);

            // A taken username and a taken email are each refused by the server, one after the
            // other, on the same form.
            FillRegister("bert", "cara@example.org", "geheim1", "geheim1");
            Player.Click("Register/RegisterButton");
            Assert.True(Player.WaitUntil(() => Text("Register/Status") == T("register_username_taken")));
            FillRegister("cara", "bert@example.org", "geheim1", "geheim1");
            Player.Click("Register/RegisterButton");
            Assert.True(Player.WaitUntil(() => Text("Register/Status") == T("register_email_taken")));

            FillRegister("cara", "cara@example.org", "geheim1", "geheim1");
            Player.Click("Register/RegisterButton");
            // A successful registration goes straight to guide selection, with no separate login.
            Assert.True(Player.WaitUntil(() => Scene == "GuideSelect"));
        }

        [Fact]
        public void Job5_the_language_toggle_relabels_texts_and_roles_and_the_last_user_is_greeted()
        {
            Register("dora");
            StartGame();
            LogIn("dora");
            Assert.True(Player.WaitUntil(() => Scene == "GuideSelect"));

            Engine.Reset();
            StartGame();
            var roles = Player.Get<TMP_Dropdown>("Register/RoleDropdown");
            // After a restart the welcome text greets the last user who logged in, and the role
            // dropdown shows its German labels.
            Assert.Equal("Willkommen, dora!", Text("Welcome"));
            Assert.Equal(new[] { "Moderator", "Coach" }, roles.options.Select(o => o.text));

            // The button toggles the language: the first click relabels the texts and the first
            // role option in English, and the second click brings back German.
            Player.Click("LanguageButton");
            Assert.Equal("Welcome, dora!", Text("Welcome"));
            Assert.Equal("Log in", Text("Login/Title"));
            Assert.Equal(new[] { "Facilitator", "Coach" }, roles.options.Select(o => o.text));
            Player.Click("LanguageButton");
            Assert.Equal("Anmelden", Text("Login/Title"));
        }

        [Fact]
        public void Job6_an_active_test_case_seeds_the_backend_after_wiping_it()
        {
            Register("olga");
            Register("tess");
            // The first account logs in through the API and creates a tool instance, so the wipe
            // can be checked afterwards.
            BaseApiClient.Instance.JwtToken = Frames.Await(() => ApiService.Instance.LoginAsync(new LoginDto { UsernameOrEmail = "olga", Password = "geheim1" })).Token;
            Assert.True(Frames.Await(() => ApiService.Instance.CreateDefaultToolInstanceAsync()));

            StartGame(inspector: t => t.Set("isActive", true).Set("testUsername", "tess").Set("testPassword", "geheim1")
                .Set("testCase", TestSessionManager.TestCase.Case5_AfterImpactAnalysis).Set("testGuide", GuideEnum.Dog)
                .Set("wipeDatabaseBeforeTest", true));
            Assert.True(Player.WaitUntil(() => Logged("Test-Session 'Case5_AfterImpactAnalysis' initialisiert")));

            var seeded = CurrentInstance();
            Assert.True(seeded.RenrirenTutorial7Finished);
            Assert.Equal(GuideEnum.Dog, seeded.Guide.Type);
            // The seeded instance has tutorial 7 finished, the chosen guide, and exactly one VNA
            // with an impact analysis.
            Assert.NotNull(Assert.Single(seeded.VNAs).ImpactAnalysis);

            BaseApiClient.Instance.JwtToken = Frames.Await(() => ApiService.Instance.LoginAsync(new LoginDto { UsernameOrEmail = "olga", Password = "geheim1" })).Token;
            // Logged in again as the first account, no instance is found, so the wipe removed the
            // one created above.
            Assert.Null(CurrentInstance());

            LogIn("tess");
            Assert.True(Player.WaitUntil(() => Scene == "Tool"));
        }

        [Fact]
        public void Job6_the_database_wipe_is_refused_against_production()
        {
            StartGame(inspector: t => t.Set("backendTarget", TestSessionManager.BackendTarget.Production)
                .Set("isActive", true).Set("testUsername", "tess").Set("testPassword", "geheim1").Set("wipeDatabaseBeforeTest", true));
            // With the production target, the wipe is blocked and logged as such, and the log
            // never reports the database as wiped.
            Assert.True(Player.WaitUntil(() => Logged("Datenbank-Leerung auf dem Produktivserver blockiert")));
            Assert.False(Logged("Datenbank geleert"));
        }

        [Fact]
        public void Job7_the_leave_button_quits_the_game()
        {
            StartGame();
            Player.Click("LeaveButton");
            Assert.True(Engine.Quitting);
        }

        [Fact]
        public void Job8_the_chosen_guide_is_saved_and_the_world_loads()
        {
            Register("emil");
            StartGame();
            LogIn("emil");
            Assert.True(Player.WaitUntil(() => Scene == "GuideSelect"));
            // The guide carousel starts at the tiger; Next shows the penguin and removes the
            // tiger, and two Previous clicks go back past the tiger to the deer.
            Assert.NotNull(Player.Find("Tiger(Clone)"));

            Player.Click("NextButton");
            Assert.NotNull(Player.Find("Penguin(Clone)"));
            Assert.Null(Player.Find("Tiger(Clone)"));
            Player.Click("PreviousButton");
            Player.Click("PreviousButton");
            Assert.NotNull(Player.Find("Deer(Clone)"));

            Player.Click("FinishButton");
            Assert.True(Player.WaitUntil(() => Scene == "Tool"));
            // The saved instance keeps the guide that was on show when Finish was clicked.
            Assert.Equal(GuideEnum.Deer, CurrentInstance().Guide.Type);
        }

        // ---------- the rules the jobs rest on ----------

        [Theory]
        [InlineData("LoginScreen")]
        [InlineData("GuideSelect")]
        public void No_two_clickable_things_overlap_and_every_text_is_translated(string scene)
        {
            StartGame(scene);
            var rects = UnityEngine.Object.FindObjectsOfType<Selectable>().Select(s =>
            {
                var corners = new Vector3[4];
                ((RectTransform)s.transform).GetWorldCorners(corners);
                // Corners 0 and 2 of GetWorldCorners are the bottom-left and top-right corners,
                // which give each element's box.
                return (s, min: (Vector2)corners[0], max: (Vector2)corners[2]);
            }).ToList();
            // At least three selectables must exist, so the check cannot pass on a nearly empty
            // scene.
            Assert.True(rects.Count >= 3);
            foreach (var a in rects)
            {
                Assert.True(a.min.x >= 0 && a.min.y >= 0 && a.max.x <= Screen.width && a.max.y <= Screen.height, $"{a.s.name} is off screen");
                foreach (var b in rects.Where(b => b.s != a.s))
                    Assert.False(a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y, $"{a.s.name} overlaps {b.s.name}");
            }

            // Each available locale is selected in turn, and the whole screen dump must have no
            // missing-translation marker.
            foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            {
                LocalizationSettings.SelectedLocale = locale;
                Assert.DoesNotContain("No translation found", Player.Show());
            }
        }
    }
}
