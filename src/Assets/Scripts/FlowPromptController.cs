/*
 * Shows a modal panel that asks for a flow name and a formal or informal choice, then passes both
 * to a callback supplied by the caller. Awake wires the buttons, subscribes the labels to
 * localized strings and hides the panel. Show opens it with an empty field and the toggle switched
 * on, and Confirm or Cancel hides it again and drops the callback. The most recently awakened
 * instance is reachable through the static Instance, and OnDestroy unsubscribes every localization
 * handler that BindLocalized registered.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

/// <summary>
/// Modales Eingabe-Panel, das nach dem Start eines Flows einen Namen verlangt.
/// Beschriftungen werden über die Lokalisierungstabelle UI gesetzt.
/// </summary>
public class FlowPromptController : MonoBehaviour
{
    [Header("Referenzen")]
    [Tooltip("Wurzel des Panels (wird ein-/ausgeblendet). Standardmäßig inaktiv.")]
    [SerializeField] private GameObject panel;
    [Tooltip("Eingabefeld für den Flow-Namen.")]
    [SerializeField] private TMP_InputField inputField;
    [Tooltip("Checkbox 'Formeller Workflow' (an = formal, aus = informell/gestrichelt).")]
    [SerializeField] private Toggle formalToggle;
    [Tooltip("Bestätigen-Button.")]
    [SerializeField] private Button confirmButton;
    [Tooltip("Abbrechen-Button (optional).")]
    [SerializeField] private Button cancelButton;

    [Header("Lokalisierte Texte (Tabelle 'UI')")]
    [Tooltip("Titel des Prompts.")]
    [SerializeField] private TMP_Text titleText;
    [Tooltip("Platzhalter im Eingabefeld.")]
    [SerializeField] private TMP_Text placeholderText;
    [Tooltip("Beschriftung der Formal-Checkbox.")]
    [SerializeField] private TMP_Text formalLabel;
    [Tooltip("Beschriftung des Bestätigen-Buttons.")]
    [SerializeField] private TMP_Text confirmLabel;
    [Tooltip("Beschriftung des Abbrechen-Buttons.")]
    [SerializeField] private TMP_Text cancelLabel;

    private const string Table = "UI";

    // (LocalizedString, Handler) für saubere Release in OnDestroy.
    private readonly List<(LocalizedString, LocalizedString.ChangeHandler)> bindings =
        new List<(LocalizedString, LocalizedString.ChangeHandler)>();

    /// <summary>Callback: Name, formal-Flag.</summary>
    private Action<string, bool> onConfirm;

    /// <summary>
    /// Set in Awake without a duplicate check, so a second instance replaces the first; OnDestroy
    /// clears it only while it still points to this object.
    /// </summary>
    public static FlowPromptController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        // Zuerst alle Styles anwenden; gebundene Texte werden anschließend überschrieben.
        RenrirenTextStyle.ApplyToHierarchy(gameObject);

        // Both buttons are optional, but Confirm, Cancel and Hide are private, so once shown the
        // panel can only be closed through these buttons.
        if (confirmButton != null)
        {
            confirmButton.onClick.AddListener(Confirm);
        }
        if (cancelButton != null)
        {
            cancelButton.onClick.AddListener(Cancel);
        }

        // Lokalisierte Texte: Titel, Platzhalter, Formal, Bestätigen, Abbrechen.
        BindLocalized(titleText, "flow_prompt_title");
        BindLocalized(placeholderText, "flow_prompt_placeholder");
        BindLocalized(formalLabel, "flow_prompt_formal");
        BindLocalized(confirmLabel, "confirm");
        BindLocalized(cancelLabel, "cancel");

        // The panel starts hidden whatever its state in the scene, so it only appears through
        // Show.
        if (panel != null)
        {
            panel.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        foreach (var binding in bindings)
        {
            // Each stored pair lets the exact delegate be removed from the LocalizedString it was
            // added to; a freshly written lambda would not match and would stay subscribed.
            binding.Item1.StringChanged -= binding.Item2;
        }
        bindings.Clear();
    }

    /// <summary>Sucht den lokalisierten Text und bindet ihn an das Ziel-TMP_Text.</summary>
    private void BindLocalized(TMP_Text target, string key)
    {
        if (target == null)
        {
            return;
        }

        // Subscribing to StringChanged makes the localization system deliver the resolved string
        // for this key, and deliver it again whenever the locale changes, so the label follows the
        // current language.
        var ls = new LocalizedString(Table, key);
        LocalizedString.ChangeHandler handler = value =>
        {
            // Unity's overloaded null check is also true for destroyed objects, so a late string
            // update skips a label that no longer exists.
            if (target != null)
            {
                target.text = value;
            }
        };
        ls.StringChanged += handler;
        bindings.Add((ls, handler));
    }

    /// <summary>Öffnet den Prompt; ruft nach Bestätigung den Callback auf.</summary>
    public void Show(Action<string, bool> confirmCallback)
    {
        // A second Show before confirmation replaces the earlier callback, which is then never
        // called.
        onConfirm = confirmCallback;
        // Erst das Panel: ein Eingabefeld auf einem inaktiven Objekt lässt sich nicht fokussieren.
        if (panel != null)
        {
            panel.SetActive(true);
        }
        if (inputField != null)
        {
            // Each opening starts from an empty name rather than the previous entry.
            inputField.text = string.Empty;
            inputField.ActivateInputField();
        }
        if (formalToggle != null)
        {
            formalToggle.isOn = true; // Standard: formeller Workflow.
        }
    }

    private void Confirm()
    {
        // Values are read before Hide. A missing field yields an empty name and a missing toggle
        // counts as formal, so the callback can receive an empty string.
        string name = inputField != null ? inputField.text.Trim() : string.Empty;
        bool formal = formalToggle == null || formalToggle.isOn;
        Hide();
        var callback = onConfirm;
        // Cleared before invoking so the callback can call Show again without its new callback
        // being wiped afterwards.
        onConfirm = null;
        callback?.Invoke(name, formal);
    }

    private void Cancel()
    {
        Hide();
        // Cancel runs no callback, so nothing is notified of the cancellation.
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
