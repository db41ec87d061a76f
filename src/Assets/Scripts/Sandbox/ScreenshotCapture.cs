using System.IO;
using UnityEngine;

/// <summary>
/// Speichert auf Tastendruck ein Screenshot als PNG im persistenten Datenordner.
/// Zielordner (auf der Quest): /sdcard/Android/data/<dein.package.name>/files/Screenshots
/// </summary>
public class ScreenshotCapture : MonoBehaviour
{
    [Header("Einstellungen")]
    [Tooltip("Taste, die einen Screenshot auslöst.")]
    [SerializeField] private KeyCode screenshotKey = KeyCode.U;

    [Tooltip("Unterordner in Application.persistentDataPath, in dem die Screenshots landen.")]
    [SerializeField] private string subFolder = "Screenshots";

    [Tooltip("Vergrößerungsfaktor der Auflösung (1 = Bildschirmauflösung, 2 = doppelt, ...).")]
    [Range(1, 4)]
    [SerializeField] private int superSize = 1;

    private string TargetFolder => Path.Combine(Application.persistentDataPath, subFolder);

    private void Update()
    {
        if (Input.GetKeyDown(screenshotKey))
        {
            CaptureScreenshot();
        }
    }

    /// <summary>
    /// Macht einen Screenshot und speichert ihn als einzigartige PNG-Datei.
    /// </summary>
    public void CaptureScreenshot()
    {
        // Creates the folder only if it is missing, so the capture call below always finds its
        // target directory.
        Directory.CreateDirectory(TargetFolder);

        string fileName = $"Screenshot_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png";
        // The log shows this absolute path even on mobile, where the engine is given only
        // subFolder/fileName relative to persistentDataPath.
        string path = Path.Combine(TargetFolder, fileName);

        // Auf Mobilgeräten (Quest) hängt die Engine den Dateinamen selbst an persistentDataPath an: dort nur der relative Pfad.
        ScreenCapture.CaptureScreenshot(Application.isMobilePlatform ? Path.Combine(subFolder, fileName) : path, Mathf.Max(1, superSize));
        // The Range attribute only limits the inspector field, so the capture call still clamps
        // superSize to at least 1.
        Debug.Log($"<color=green>[Screenshot]</color> gespeichert: {path}");
    }
}
