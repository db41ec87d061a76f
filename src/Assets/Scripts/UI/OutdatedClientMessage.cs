using UnityEngine;
using TMPro;
using System.Threading.Tasks;
using UnityEngine.Localization;

public static class OutdatedClientMessage
{
    // Der Text der Ablehnung wird auf jedem Login-Weg genau so angezeigt –
    // deshalb steht er nicht zweimal im Code, sondern nur hier.
    private static readonly LocalizedString Text =
        new LocalizedString("UI", "login_outdated_client");

    // Ersetzt die Platzhalter der Ablehnung:
    // {current} steht für die Version dieses Builds, {required} für die verlangte Mindestversion.
    public static async Task ShowAsync(TMP_Text field, string requiredVersion)
    {
        if (field == null)
        {
            return;
        }

        var handle = Text.GetLocalizedStringAsync();
        // Waits until the lookup has finished, yielding once per pass instead of blocking the
        // caller.
        while (!handle.IsDone)
        {
            await Task.Yield();
        }

        // A lookup that finishes with a null result shows the fixed fallback text instead.
        if (handle.IsDone && handle.Result != null)
        {
            // A blank required version is shown as "?" rather than leaving an empty gap.
            field.text = handle.Result
                .Replace("{current}", ClientVersion.Current)
                .Replace("{required}", string.IsNullOrWhiteSpace(requiredVersion) ? "?" : requiredVersion);
        }
        else
        {
            field.text = "[Lokalisierungsfehler]";
        }

        // The text is red in both branches, so even the fallback reads as a rejection.
        field.color = Color.red;
    }

    // Fragt die Server-Version vorab ab. Gibt (blockiert, geforderte Mindestversion) zurück.
    public static async Task<(bool IsBlocked, string RequiredVersion)> CheckAsync(ApiService service)
    {
        // A missing service, or no answer from the server, never blocks; the caller carries on.
        if (service == null)
        {
            return (false, null);
        }

        ServerVersionDto dto = await service.GetServerVersionAsync();
        if (dto == null)
        {
            return (false, null);
        }

        // Blocked when ClientVersion.IsAtLeast rejects dto.Minimum for this build.
        bool blocked = !ClientVersion.IsAtLeast(dto.Minimum);
        if (blocked)
        {
            Debug.LogWarning(
                "<color=orange>[ClientVersion]</color> Dieser Build (" + ClientVersion.Current + ") ist älter als die vom Server verlangte Mindestversion ("
                + dto.Minimum + ").");
        }
        // Minimum is returned even when the build is not blocked.
        return (blocked, dto.Minimum);
    }
}
