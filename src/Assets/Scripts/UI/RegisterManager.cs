/*
 * Drives the registration form. While typing, the register button is enabled only when all four
 * fields are filled and both passwords match. A click validates the input again, asks the server
 * whether this build is still accepted, sends the registration and maps the returned error codes
 * to localized status texts. After a successful registration it waits briefly and passes the
 * credentials to the login panel's AuthManager for an automatic login. _isRegistering blocks
 * overlapping attempts, and _statusVersion makes sure only the most recently requested status text
 * is written when localized lookups finish out of order.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class RegisterManager : MonoBehaviour
{
    [Header("UI References - Registration")]
    [SerializeField] private TMP_InputField usernameField;
    [SerializeField] private TMP_InputField emailField;
    [SerializeField] private TMP_InputField passwordField;
    [SerializeField] private TMP_InputField confirmPasswordField;
    [SerializeField] private TMP_Dropdown roleDropdown;
    [SerializeField] private Button registerButton;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private GameObject loadingOverlay;

    [Header("Nach der Registrierung")]
    [Tooltip("Optional: der AuthManager des Login-Panels. Bleibt das Feld leer, wird er beim ersten Bedarf in der Szene gesucht – auch auf deaktivierten Objekten.")]
    [SerializeField] private AuthManager authManager;
            
    [Header("Localized Texts")]
    [SerializeField] private LocalizedString txt_Registering;
    [SerializeField] private LocalizedString txt_RegisterSuccess;
    [SerializeField] private LocalizedString txt_RegisterFailed;
    [SerializeField] private LocalizedString txt_EmptyFields;
    [SerializeField] private LocalizedString txt_ConnectionError;
    [SerializeField] private LocalizedString txt_PasswordMismatch;
    /// <summary>
    /// These two texts are built in code with a fixed table and key, so unlike the texts above they
    /// need no Inspector assignment.
    /// </summary>
    private static readonly LocalizedString txt_UsernameTaken =
        new LocalizedString("UI", "register_username_taken");
    private static readonly LocalizedString txt_EmailTaken =
        new LocalizedString("UI", "register_email_taken");

    private ApiService _service;
    private bool _isRegistering = false;
    private int _statusVersion = 0; // jede neue Statusmeldung (oder ein Reset) macht noch ladende ältere ungültig

    void Awake()
    {
        // The service is created before any listener can fire, because OnRegisterButtonPressed
        // uses it.
        _service = new ApiService();

        if (registerButton != null)
            registerButton.onClick.AddListener(OnRegisterButtonPressed);

        // A keystroke in any of the four fields calls UpdateButtonState, which recomputes the
        // button state and the mismatch message.
        if (passwordField != null)
            passwordField.onValueChanged.AddListener(_ => UpdateButtonState());
        if (confirmPasswordField != null)
            confirmPasswordField.onValueChanged.AddListener(_ => UpdateButtonState());
        if (usernameField != null)
            usernameField.onValueChanged.AddListener(_ => UpdateButtonState());
        if (emailField != null)
            emailField.onValueChanged.AddListener(_ => UpdateButtonState());

        // The form starts with an empty, white status text.
        ResetStatus();

        if (loadingOverlay != null)
            loadingOverlay.SetActive(false);
        
        // The button starts disabled unless the fields already hold valid content; for example,
        // four empty fields give interactable = false.
        UpdateButtonState();
    }
    
    void ResetStatus()
    {
        // The increment invalidates any SetStatusAsync still waiting for its localized string,
        // because that call's stored version no longer equals _statusVersion and it discards its
        // result.
        _statusVersion++;
        if (statusText != null)
        {
            statusText.text = "";
            statusText.color = Color.white;
        }
    }
    
    /// <summary>
    /// This is async void because it is a button listener. The two validation exits call
    /// FinishRegisterAttempt themselves, and every exit inside the try reaches it through finally.
    /// </summary>
    private async void OnRegisterButtonPressed()
    {
        // A click while a request is running is ignored, and only FinishRegisterAttempt clears the
        // flag again.
        if (_isRegistering) return;
        _isRegistering = true;

        if (registerButton != null) registerButton.interactable = false;

        // Username and email are trimmed, but passwords are taken exactly as typed, so leading or
        // trailing spaces stay part of the password.
        string username = usernameField?.text?.Trim() ?? "";
        string email = emailField?.text?.Trim() ?? "";
        string pw = passwordField?.text ?? "";
        string confirmPw = confirmPasswordField?.text ?? "";

        // Whitespace-only input counts as empty; for example, a username of three spaces trims to
        // "" and stops here.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(pw) || string.IsNullOrWhiteSpace(confirmPw))
        {
            // SetStatusAsync is not awaited. The text appears once the localized string has
            // loaded, unless a newer status replaces it first.
            SetStatusAsync(txt_EmptyFields, Color.red);
            FinishRegisterAttempt();
            return;
        }

        // This is an exact ordinal comparison, so "abc" and "abc " count as a mismatch.
        if (pw != confirmPw)
        {
            SetStatusAsync(txt_PasswordMismatch, Color.red);
            FinishRegisterAttempt();
            return;
        }

        // The overlay is shown only after local validation passes, so the two early exits above
        // never show it.
        if (loadingOverlay != null) loadingOverlay.SetActive(true);

        try
        {
            // Vor dem Register-Aufruf: hält der Server diesen Build nicht mehr aus, ist
            // das Registrieren sinnlos. Geprüft wird einmalig beim Registrieren, nicht laufend.
            (bool versionBlocked, string requiredVersion) = await OutdatedClientMessage.CheckAsync(_service);
            // When the build is blocked, no registration request is sent, and the return still
            // passes through finally, which unlocks the button and hides the overlay.
            if (versionBlocked)
            {
                await OutdatedClientMessage.ShowAsync(statusText, requiredVersion);
                return;
            }

            SetStatusAsync(txt_Registering, Color.white);
            
            // roleDropdown.value is cast directly to RoleType, so option index 1 becomes
            // (RoleType)1 and the dropdown order must match the enum. A null roleDropdown throws
            // here and ends in the catch with the connection error text.
            var request = new RegisterDto
            {
                Username = username,
                Email = email,
                Password = pw,
                Type = (RoleType)roleDropdown.value,
                Language = GetCurrentLanguageFromLocalization()
            };
            
            // The error codes are checked before success, so a known code gets its own text
            // instead of the generic failure text.
            var (success, message, errorCode, requiredVersionFromServer) = await _service.RegisterAsync(request);

            // The server can still reject an outdated client here even though the pre-check
            // passed. In that case the required version sent with this response is shown, not the
            // one from CheckAsync.
            if (errorCode == "client_outdated")
            {
                await OutdatedClientMessage.ShowAsync(statusText, requiredVersionFromServer);
                return;
            }
            if (errorCode == "username_taken")
            {
                SetStatusAsync(txt_UsernameTaken, Color.red);
                return;
            }
            if (errorCode == "email_taken")
            {
                SetStatusAsync(txt_EmailTaken, Color.red);
                return;
            }
            if (success)
            {
                SetStatusAsync(txt_RegisterSuccess, Color.green);

                // The 1.5 s pause keeps the success text visible before statusText is handed to
                // the login. The button stays locked and the overlay visible during the pause,
                // because finally runs only after AutoLoginAsync.
                await Task.Delay(1500);
                await AutoLoginAsync(username, pw);
            }
            else
            {
                SetStatusAsync(txt_RegisterFailed, Color.red);
                // The server message is only logged; the user sees just the generic failure text.
                Debug.LogWarning("Registration failed: " + message);
            }
        }
        catch (System.Exception ex)
        {
            // Any exception in the try lands here, including a null roleDropdown. Only its message
            // is logged, and the user sees the connection error text.
            Debug.LogError("Registration Exception: " + ex.Message);
            SetStatusAsync(txt_ConnectionError, Color.red);
        }
        finally
        {
            FinishRegisterAttempt();
        }
    }

    // Meldet den frisch eingerichteten Account sofort an, statt dieselben Zugangsdaten
    // ein zweites Mal tippen zu lassen. Scheitert die Anmeldung, bleiben die Login-Felder vorbelegt.
    private async Task AutoLoginAsync(string username, string password)
    {
        AuthManager resolvedAuthManager = ResolveAuthManager();

        if (resolvedAuthManager == null)
        {
            Debug.LogError("<color=red>[RegisterManager]</color> Kein AuthManager in der Szene gefunden – die automatische Anmeldung nach der Registrierung entfällt.");
            return;
        }

        // The credentials are prefilled before the attempt, so the login fields keep them even if
        // the login fails.
        resolvedAuthManager.PrefillCredentials(username, password);

        // statusText is passed along so the login reports on the same field the registration used.
        bool loggedIn = await resolvedAuthManager.LoginWithCredentialsAsync(username, password, statusText);

        if (loggedIn)
        {
            Debug.Log("<color=green>[RegisterManager]</color> Registrierung erfolgreich, automatisch angemeldet.");
        }
        else
        {
            Debug.LogWarning("<color=orange>[RegisterManager]</color> Registrierung erfolgreich, automatische Anmeldung fehlgeschlagen – die Login-Felder sind vorbelegt.");
        }
    }

    // Liefert die im Inspector zugewiesene Referenz; sonst wird die Szene einschließlich
    // deaktivierter Objekte durchsucht und das Ergebnis gemerkt.
    private AuthManager ResolveAuthManager()
    {
        if (authManager != null) return authManager;

        // If no AuthManager is found, null is stored, and the next call searches the scene again.
        authManager = Object.FindFirstObjectByType<AuthManager>(FindObjectsInactive.Include);
        return authManager;
    }

    // Gemeinsames Ende jedes Durchlaufs dieser Methode: entsperrt den Button und blendet das Ladesymbol aus.
    private void FinishRegisterAttempt()
    {
        _isRegistering = false;

        if (registerButton != null) registerButton.interactable = true;
        if (loadingOverlay != null) loadingOverlay.SetActive(false);
    }

    private void UpdateButtonState()
    {
        string username = usernameField?.text?.Trim() ?? "";
        string email = emailField?.text?.Trim() ?? "";
        string pw = passwordField?.text ?? "";
        string confirmPw = confirmPasswordField?.text ?? "";

        bool allFieldsFilled = !string.IsNullOrWhiteSpace(username) &&
                             !string.IsNullOrWhiteSpace(email) &&
                             !string.IsNullOrWhiteSpace(pw) &&
                             !string.IsNullOrWhiteSpace(confirmPw);

        // Two empty passwords count as matching here, but allFieldsFilled still keeps the button
        // disabled in that case.
        bool passwordsMatch = pw == confirmPw;

        if (registerButton != null)
        {
            registerButton.interactable = allFieldsFilled && passwordsMatch;
        }

        // Mismatch feedback appears only once both password fields have content, so typing the
        // first password alone shows nothing.
        if (!string.IsNullOrEmpty(pw) && !string.IsNullOrEmpty(confirmPw))
        {
            if (!passwordsMatch)
            {
                // Each mismatching keystroke starts a new lookup, and the version counter lets
                // only the latest one write.
                SetStatusAsync(txt_PasswordMismatch, Color.red);
            }
            else
            {
                // When the passwords match, any status text is cleared, including an earlier
                // server error.
                ResetStatus();
            }
        }
    }
    
    private async Task SetStatusAsync(LocalizedString locString, Color color)
    {
        if (statusText == null || locString.IsEmpty) return;
        // The version is taken before awaiting. For example, if lookups A (version 5) and B
        // (version 6) start back to back and A finishes last, A sees 6 != 5 and writes nothing.
        int version = ++_statusVersion;
        
        var handle = locString.GetLocalizedStringAsync();
        while (!handle.IsDone) await Task.Yield();
        // Both the success and the failure branch are skipped once a newer status or a ResetStatus
        // has moved the counter on.
        if (version != _statusVersion) return;

        if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
        {
            statusText.text = handle.Result;
            statusText.color = color;
        }
        else
        {
            // A failed lookup always shows red, regardless of the requested color.
            statusText.text = "[Localization error]";
            statusText.color = Color.red;
        }
    }
    private Language GetCurrentLanguageFromLocalization()
    {
        // If no locale is selected, the code falls back to "en". Any code starting with "de", e.g.
        // "de-at", maps to German, and every other code maps to English.
        string code = LocalizationSettings.SelectedLocale?.Identifier.Code.ToLower() ?? "en";
        if (code.StartsWith("de")) return Language.de;
        return Language.en;
    }
    
    void OnDestroy()
    {
        if (registerButton != null)
            registerButton.onClick.RemoveListener(OnRegisterButtonPressed);
    }
}
