/*
 * Builds the login scene in a fixed order: camera and event system, then a TestSessionManager
 * whose defaults an optional hook may override, then one canvas holding the greeting, a login
 * panel, a registration panel, a language button and a quit button. Each panel's controls are
 * created inline as arguments to Set calls, so every widget is built under its panel and handed to
 * that panel's manager in the same step. The loading overlay is created last and its GameObject is
 * given to both managers, so they share one overlay.
 */
using System;
using ConsolePlayer;
using UnityEngine;
using UnityEngine.UI;
using static Play.Ui;

namespace Play
{
    /// <summary>
    /// Die Szene "LoginScreen": links das Login-Formular (AuthManager), rechts die Registrierung (RegisterManager),
    /// oben der Gruß (WelcomeMessage), rechts oben die Sprache, rechts unten "Spiel verlassen"; dazu der
    /// TestSessionManager (Backend LocalDevelopment, Testfall aus).
    /// Pfade für die Konsole: Login/UsernameField, Login/PasswordField, Login/LoginButton, Login/Status,
    /// Register/UsernameField, Register/EmailField, Register/PasswordField, Register/ConfirmPasswordField,
    /// Register/RoleDropdown, Register/RegisterButton, Register/Status, Welcome, LanguageButton, LeaveButton.
    /// </summary>
    public static class LoginScreen
    {
        /// <summary>
        /// Was eine Person im Inspector am TestSessionManager umstellt, bevor die Szene startet
        /// (Tests: Backend-Ziel, Testfall an); null: wie die Szene gespeichert ist.
        /// </summary>
        public static Action<TestSessionManager> TestSessionInspector { get; set; }

        public static void Build()
        {
            Camera(new Vector3(0f, 1f, -10f));
            EventSystem();

            // The defaults here are LocalDevelopment as backend and the test case switched off;
            // both are set before the hook below can see the component.
            var testSession = new GameObject("TestSessionManager").AddComponent<TestSessionManager>()
                .Set("backendTarget", TestSessionManager.BackendTarget.LocalDevelopment)
                .Set("isActive", false);
            // Runs after the defaults so anything the hook sets wins; when no hook is assigned,
            // the null-conditional call skips it and the defaults stay.
            TestSessionInspector?.Invoke(testSession);

            Transform canvas = Canvas().transform;

            // Gets null instead of a localization key, unlike the titles; the greeting is handed
            // to the WelcomeMessage component on the next line.
            var welcome = Text(canvas, "Welcome", new Vector2(0f, 440f), new Vector2(1100f, 80f), null, 48f);
            welcome.gameObject.AddComponent<WelcomeMessage>().Set("welcomeMessage", Localized("login_welcome"));

            // Login (links)
            Transform login = CreateRect(canvas, "Login", new Vector2(-450f, 0f), new Vector2(700f, 800f));
            Text(login, "Title", new Vector2(0f, 330f), new Vector2(600f, 60f), "login_title", 40f);
            // AuthManager sits on the Login rect itself, so it and its fields share one
            // GameObject. The status text also has no key; the txt_ entries carry the localized
            // messages.
            var auth = login.gameObject.AddComponent<AuthManager>()
                .Set("usernameOrEmailField", InputField(login, "UsernameField", new Vector2(0f, 250f), new Vector2(560f, 60f), "login_username_placeholder"))
                .Set("passwordField", InputField(login, "PasswordField", new Vector2(0f, 175f), new Vector2(560f, 60f), "password_placeholder", password: true))
                .Set("loginButton", Button(login, "LoginButton", new Vector2(0f, 90f), new Vector2(320f, 64f), "login_button"))
                .Set("statusText", Text(login, "Status", new Vector2(0f, -20f), new Vector2(640f, 120f), null, 28f))
                .Set("txt_LoginSuccess", Localized("login_success"))
                .Set("txt_InvalidCredentials", Localized("login_invalid_credentials"))
                .Set("txt_EmptyFields", Localized("login_empty_fields"))
                .Set("txt_ConnectionError", Localized("connection_error"))
                .Set("txt_LoadingTool", Localized("login_loading_tool"));

            // Registrierung (rechts)
            Transform register = CreateRect(canvas, "Register", new Vector2(450f, 0f), new Vector2(700f, 800f));
            Text(register, "Title", new Vector2(0f, 330f), new Vector2(600f, 60f), "register_title", 40f);
            // The chain stops after the password fields so the role label and dropdown are created
            // before the register button and status. Their sibling order under Register then
            // matches the layout from top to bottom.
            var registerManager = register.gameObject.AddComponent<RegisterManager>()
                .Set("usernameField", InputField(register, "UsernameField", new Vector2(0f, 250f), new Vector2(560f, 60f), "register_username_placeholder"))
                .Set("emailField", InputField(register, "EmailField", new Vector2(0f, 175f), new Vector2(560f, 60f), "register_email_placeholder"))
                .Set("passwordField", InputField(register, "PasswordField", new Vector2(0f, 100f), new Vector2(560f, 60f), "password_placeholder", password: true))
                .Set("confirmPasswordField", InputField(register, "ConfirmPasswordField", new Vector2(0f, 25f), new Vector2(560f, 60f), "register_confirm_password_placeholder", password: true));
            // The label, 180 wide at x -190, spans -280 to -100. The dropdown, 380 wide at x 90,
            // spans -100 to 280, so the two meet exactly at x -100.
            Text(register, "RoleLabel", new Vector2(-190f, -50f), new Vector2(180f, 60f), "role", 30f);
            var roleDropdown = Dropdown(register, "RoleDropdown", new Vector2(90f, -50f), new Vector2(380f, 60f));
            // The keys are looked up in the "UI" table and listed facilitator first, then coach.
            roleDropdown.gameObject.AddComponent<LocalizeDropdownOptions>()
                .Set("tableName", "UI")
                .Set("optionKeys", new System.Collections.Generic.List<string> { "facilitator", "coach" });
            // The same AuthManager built for the login panel is handed to the registration
            // manager.
            registerManager
                .Set("roleDropdown", roleDropdown)
                .Set("registerButton", Button(register, "RegisterButton", new Vector2(0f, -250f), new Vector2(320f, 64f), "register_button"))
                .Set("statusText", Text(register, "Status", new Vector2(0f, -350f), new Vector2(640f, 100f), null, 28f))
                .Set("authManager", auth)
                .Set("txt_Registering", Localized("register_in_progress"))
                .Set("txt_RegisterSuccess", Localized("register_success"))
                .Set("txt_RegisterFailed", Localized("register_failed"))
                .Set("txt_EmptyFields", Localized("register_empty_fields"))
                .Set("txt_ConnectionError", Localized("connection_error"))
                .Set("txt_PasswordMismatch", Localized("register_password_mismatch"));

            // At x 770 with width 320, the right edge lies at 930, and at y 470 with height 64 the
            // top lies at 502. Both are inside the 1920 by 1080 area that the loading overlay
            // below covers.
            var language = Button(canvas, "LanguageButton", new Vector2(770f, 470f), new Vector2(320f, 64f), "language_toggle");
            // AddComponent returns the new ToggleLanguageButton, so one line both adds it to the
            // button and registers its method as the click listener.
            language.onClick.AddListener(language.gameObject.AddComponent<ToggleLanguageButton>().ToggleLanguage);

            var leave = Button(canvas, "LeaveButton", new Vector2(770f, -470f), new Vector2(320f, 64f), "leave_game");
            // Wired the same way as the language button; the LeaveGameButton lives on the button
            // it serves.
            leave.onClick.AddListener(leave.gameObject.AddComponent<LeaveGameButton>().Quit);

            // Während einer Anmeldung oder Registrierung liegt das Ladesymbol über allem (zuletzt gezeichnet).
            var loading = CreateRect(canvas, "Loading", Vector2.zero, new Vector2(1920f, 1080f));
            // Black at 0.6 alpha dims everything underneath while a request runs.
            loading.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            Text(loading, "Label", Vector2.zero, new Vector2(800f, 80f), "loading", 40f);
            // Deactivated only after its label exists, so the overlay starts hidden with its
            // content already in place.
            loading.gameObject.SetActive(false);
            // Both managers receive the same GameObject, so either one showing or hiding it
            // affects the one overlay.
            auth.Set("loadingOverlay", loading.gameObject);
            registerManager.Set("loadingOverlay", loading.gameObject);
        }
    }
}
