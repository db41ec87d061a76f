/*
 * Asks the user for a collaborator's role and passes the trimmed text to a callback given by the
 * caller. Awake sets the scene-wide instance, wires the buttons, binds the four texts to localized
 * strings and starts with the panel hidden. Show stores the callback, reveals the panel, and
 * clears and focuses the field. Confirm hides the panel and clears the callback before calling it,
 * so it runs at most once per Show. Cancel drops the callback without calling it, and OnDestroy
 * removes every localization handler.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Prompt that asks for the role a collaborator takes. The confirm callback
/// receives the entered role (possibly empty).
/// </summary>
public class RolePromptController : MonoBehaviour
{
    /// <summary>
    /// Localization table that every key bound through BindLocalized is read from.
    /// </summary>
    private const string Table = "UI";

    /// <summary>Shared prompt instance of the current scene.</summary>
    public static RolePromptController Instance { get; private set; }

    /// <summary>
    /// Keeps each localized string with the exact delegate subscribed to it, so OnDestroy can
    /// remove that same delegate.
    /// </summary>
    private readonly List<(LocalizedString text, LocalizedString.ChangeHandler handler)> bindings = new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    [Header("Referenzen")]
    [Tooltip("Wurzel des Panels (wird ein-/ausgeblendet). Standardmäßig inaktiv.")]
    [SerializeField] private GameObject panel;
    [Tooltip("Eingabefeld für die Rolle.")]
    [SerializeField] private TMP_InputField inputField;
    [Tooltip("Bestätigen-Button.")]
    [SerializeField] private Button confirmButton;
    [Tooltip("Abbrechen-Button (optional).")]
    [SerializeField] private Button cancelButton;

    [Header("Lokalisierte Texte (Tabelle 'UI')")]
    [Tooltip("Titel des Prompts.")]
    [SerializeField] private TMP_Text titleText;
    [Tooltip("Platzhalter im Eingabefeld.")]
    [SerializeField] private TMP_Text placeholderText;
    [Tooltip("Beschriftung des Bestätigen-Buttons.")]
    [SerializeField] private TMP_Text confirmLabel;
    [Tooltip("Beschriftung des Abbrechen-Buttons.")]
    [SerializeField] private TMP_Text cancelLabel;

    /// <summary>
    /// Set by Show and cleared by both Confirm and Cancel, so a stale callback from an earlier Show
    /// never fires.
    /// </summary>
    private Action<string> onConfirm;

    private void Awake()
    {
        // A later Awake replaces the instance; OnDestroy clears it only while it still points
        // here.
        Instance = this;
        // Apply the shared text style to all texts of the prompt.
        RenrirenTextStyle.ApplyToHierarchy(gameObject);
        // Each button is optional: a missing reference is skipped, and then that action has no
        // button.
        if (confirmButton != null)
        {
            confirmButton.onClick.AddListener(Confirm);
        }
        if (cancelButton != null)
        {
            cancelButton.onClick.AddListener(Cancel);
        }

        // BindLocalized ignores null targets, so a prompt without, say, a cancel label still binds
        // the others.
        BindLocalized(titleText, "role_prompt_title");
        BindLocalized(placeholderText, "role_prompt_placeholder");
        BindLocalized(confirmLabel, "confirm");
        BindLocalized(cancelLabel, "cancel");

        // Starts hidden; only Show makes it visible.
        if (panel != null)
        {
            panel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        // Guards against clearing a newer prompt that replaced this one.
        if (Instance == this)
        {
            Instance = null;
        }
        foreach ((LocalizedString text, LocalizedString.ChangeHandler handler) in bindings)
        {
            text.StringChanged -= handler;
        }
        // The handlers are detached above, so the pairs are no longer needed.
        bindings.Clear();
    }

    private void BindLocalized(TMP_Text target, string key)
    {
        if (target == null)
        {
            return;
        }
        LocalizedString localized = new LocalizedString(Table, key);
        // Checks for null because the text object may be destroyed before a later string-change
        // event arrives.
        LocalizedString.ChangeHandler handler = value =>
        {
            if (target != null)
            {
                target.text = value;
            }
        };
        localized.StringChanged += handler;
        bindings.Add((localized, handler));
    }

    /// <summary>Shows the prompt with an empty input field.</summary>
    public void Show(Action<string> confirmCallback)
    {
        onConfirm = confirmCallback;
        // Panel first: an input field on an inactive object cannot be focused.
        if (panel != null)
        {
            panel.SetActive(true);
        }
        if (inputField != null)
        {
            // Clears the previous entry so every Show starts with an empty field.
            inputField.text = string.Empty;
            inputField.ActivateInputField();
        }
    }

    private void Confirm()
    {
        // Trims surrounding spaces: "  Lead " becomes "Lead". Blank input yields an empty role,
        // which is still passed on.
        string role = inputField != null ? inputField.text.Trim() : string.Empty;
        Hide();
        // Copies and clears the field before invoking, so a callback that calls Show again keeps
        // its new callback.
        Action<string> callback = onConfirm;
        onConfirm = null;
        callback?.Invoke(role);
    }

    private void Cancel()
    {
        Hide();
        // Cancel ends the prompt silently; the caller is not notified.
        onConfirm = null;
    }

    private void Hide()
    {
        if (panel != null)
        {
            panel.SetActive(false);
        }
    }
}
