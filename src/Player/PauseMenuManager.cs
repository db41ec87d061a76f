using UnityEngine;

// Hält den Pausen-Zustand des Spiels. Solange IsPaused gesetzt ist, ignorieren
// PlayerController und ChairController Maus- und Tasteneingaben.
public class PauseMenuManager : MonoBehaviour
{
    // Standardmäßig nicht pausiert.
    public static bool IsPaused;
}
