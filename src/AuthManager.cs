/*
 * Runs the login form. It validates the input, blocks outdated clients, then logs in and stores
 * the JWT both on BaseApiClient and in PlayerPrefs. Next it loads the user's tool instance,
 * creating a default one when none exists, and stores it in ToolSessionData. Finally it loads the
 * guide selection or the tool scene. A single in-progress flag prevents overlapping attempts.
 * Button and overlay state is restored by FinishLoginAttempt on every exit path. Status messages
 * come from localized strings resolved asynchronously.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Localization;

public class AuthManager : MonoBehaviour
{
    [Header("UI Referenzen – Login")]
    [SerializeField] private TMP_InputField usernameOrEmailField;
    [SerializeField] private TMP_InputField passwordField;
    [SerializeField] private Button loginButton;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private GameObject loadingOverlay;

    [Header("Lokalisierte Status-Texte")]
    [SerializeField] private LocalizedString txt_LoginSuccess;
    [SerializeField] private LocalizedString txt_InvalidCredentials;
    [SerializeField] private LocalizedString txt_EmptyFields;
    [SerializeField] private LocalizedString txt_ConnectionError;
    [SerializeField] private LocalizedString txt_LoadingTool;

    private ApiService _service;
    private bool _isLoggingIn;

    private void Awake()
    {
        // A fresh ApiService is created here. LoginWithCredentialsAsync creates one again if it is
        // still missing.
        _service = new ApiService();

        if (loginButton != null)
        {
            loginButton.onClick.AddListener(OnLoginButtonPressed);
        }

        ResetStatus();
        if (loadingOverlay != null)
        {
            loadingOverlay.SetActive(false);
        }
    }

    private void ResetStatus(TMP_Text target = null)
    {
        TMP_Text field = target != null ? target : statusText;
        if (field != null)
        {
            field.text = "";
            field.color = Color.white;
        }
    }

    private async void OnLoginButtonPressed()
    {
        // The username is trimmed, but the password is kept exactly as typed. Missing fields
        // become empty strings, which then fail the empty-field check.
        string usernameOrEmail = usernameOrEmailField?.text?.Trim() ?? "";
        string pass = passwordField?.text ?? "";
        await LoginWithCredentialsAsync(usernameOrEmail, pass);
    }

    /// <summary>
    /// Only fills the input fields; no login is started.
    /// </summary>
    public void PrefillCredentials(string usernameOrEmail, string password)
    {
        if (usernameOrEmailField != null)
        {
            usernameOrEmailField.text = usernameOrEmail;
        }

        if (passwordField != null)
        {
            passwordField.text = password;
        }
    }

    public async Task<bool> LoginWithCredentialsAsync(string usernameOrEmail, string password, TMP_Text statusTarget = null)
    {
        if (_isLoggingIn)
        {
            return false;
        }

        // The flag is set before the first await, so a second click during the request returns
        // false without touching the UI.
        _isLoggingIn = true;

        if (loginButton != null)
        {
            loginButton.interactable = false;
        }

        ResetStatus(statusTarget);

        if (_service == null)
        {
            _service = new ApiService();
        }

        string username = (usernameOrEmail ?? "").Trim();

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            await SetStatusAsync(txt_EmptyFields, Color.red, statusTarget);
            // This return lies outside the try block, so the reset that finally normally performs
            // is called explicitly here.
            FinishLoginAttempt();
            return false;
        }

        if (loadingOverlay != null)
        {
            loadingOverlay.SetActive(true);
        }

        try
        {
            (bool versionBlocked, string requiredVersion) = await OutdatedClientMessage.CheckAsync(_service);
            // A blocked client version shows its message and stops. The finally block still
            // re-enables the button and hides the overlay.
            if (versionBlocked)
            {
                await OutdatedClientMessage.ShowAsync(statusTarget != null ? statusTarget : statusText, requiredVersion);
                return false;
            }

            var loginDto = new LoginDto
            {
                UsernameOrEmail = username,
                Password = password
            };

            var loginResponse = await _service.LoginAsync(loginDto);

            // The server can also reject the login itself as coming from an outdated client, with
            // its own required version.
            if (loginResponse != null && loginResponse.ErrorCode == "client_outdated")
            {
                await OutdatedClientMessage.ShowAsync(statusTarget != null ? statusTarget : statusText, loginResponse.RequiredVersion);
                return false;
            }

            if (loginResponse == null ||
                string.IsNullOrEmpty(loginResponse.Token) ||
                !loginResponse.Success)
            {
                await SetStatusAsync(txt_InvalidCredentials, Color.red, statusTarget);
                return false;
            }

            BaseApiClient.Instance.JwtToken = loginResponse.Token;
            // UserId.Value throws when the response carries no id. The outer catch then shows the
            // connection error.
            BaseApiClient.Instance.CurrentUserId = loginResponse.UserId.Value;

            // The token and last username are written to disk so they survive restarts.
            PlayerPrefs.SetString("jwt_token", loginResponse.Token);
            PlayerPrefs.SetString("LastUsername", username);
            PlayerPrefs.Save();

            FullToolInstanceDto toolInstance = null;

            try
            {
                toolInstance = await _service.GetCurrentToolInstanceAsync();
            }
            catch (System.Exception exGet)
            {
                Debug.LogError($"Critical error while fetching tool instance: {exGet.Message}");
                await SetStatusAsync(txt_ConnectionError, Color.red, statusTarget);
                return false;
            }

            if (toolInstance == null)
            {
                Debug.Log("No active tool instance → creating new one");

                // If no instance exists, a default one is created. After a 600 ms pause it is
                // fetched again, and a null or failing second fetch counts as a connection error.
                bool created = await _service.CreateDefaultToolInstanceAsync();
                if (!created)
                {
                    await SetStatusAsync(txt_ConnectionError, Color.red, statusTarget);
                    return false;
                }

                await Task.Delay(600);

                try
                {
                    toolInstance = await _service.GetCurrentToolInstanceAsync();

                    if (toolInstance == null)
                    {
                        Debug.LogWarning("Creation succeeded but subsequent GET still returned null");
                        await SetStatusAsync(txt_ConnectionError, Color.red, statusTarget);
                        return false;
                    }
                }
                catch (System.Exception exRetry)
                {
                    Debug.LogError($"GET after creation failed: {exRetry.Message}");
                    await SetStatusAsync(txt_ConnectionError, Color.red, statusTarget);
                    return false;
                }

                // The success message and its one-second pause appear only on this creation path.
                // An existing instance goes straight to the scene load.
                await SetStatusAsync(txt_LoginSuccess, Color.green, statusTarget);
                await Task.Delay(1000);
            }

            // Session-Daten global im Singleton speichern
            ToolSessionData.Instance = toolInstance;

            // A guide type of None sends the user to GuideSelect to choose an animal; any other
            // type opens Tool directly.
            if (toolInstance.Guide.Type == GuideEnum.None)
            {
                SceneManager.LoadScene("GuideSelect");
            }
            else
            {
                SceneManager.LoadScene("Tool");
            }

            return true;
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"Login / Tool load Exception: {ex.Message}\n{ex.StackTrace}");
            await SetStatusAsync(txt_ConnectionError, Color.red, statusTarget);
            return false;
        }
        finally
        {
            // This also runs after LoadScene, because the scene switch completes only in the
            // following frame.
            FinishLoginAttempt();
        }
    }

    private void FinishLoginAttempt()
    {
        _isLoggingIn = false;

        if (loginButton != null)
        {
            loginButton.interactable = true;
        }

        if (loadingOverlay != null)
        {
            loadingOverlay.SetActive(false);
        }
    }


    private async Task SetStatusAsync(UnityEngine.Localization.LocalizedString localizedString, Color color, TMP_Text target = null)
    {
        TMP_Text field = target != null ? target : statusText;
        if (field == null || localizedString.IsEmpty)
            return;

        var handle = localizedString.GetLocalizedStringAsync();

        // Yields once per loop until the localization operation finishes.
        while (!handle.IsDone)
            await Task.Yield();

        // IsDone is always true after the loop, so only a null Result leads to the red fallback
        // text.
        if (handle.IsDone && handle.Result != null)
        {
            field.text = handle.Result;
            field.color = color;
        }
        else
        {
            field.text = "[Lokalisierungsfehler]";
            field.color = Color.red;
        }
    }

    private void OnDestroy()
    {
        if (loginButton != null)
        {
            // Removes the listener added in Awake so the button no longer calls into a destroyed
            // object.
            loginButton.onClick.RemoveListener(OnLoginButtonPressed);
        }
    }
}
