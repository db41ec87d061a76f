using UnityEngine;
using static Play.Ui;

namespace Play
{
    /// <summary>
    /// Die Szene "Tool", die 3D-Welt. Ihre Objekte (Spieler, Guide, Räume, Terminal …) bauen die nächsten Issues;
    /// bis dahin lädt sie nur, mit einer Kamera, damit die Konsole etwas zeigt.
    /// </summary>
    public static class Tool
    {
        public static void Build()
        {
            Camera(new Vector3(0f, 1.7f, 0f));
        }
    }
}
