using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Registriert, ob der Spieler im Bereich dieses Trigger-Colliders steht (OnTriggerEnter/Exit).
/// 'PlayerInside' ist wahr, solange der Spieler in mindestens einer Zone steht;
/// Änderungen werden über 'PlayerInsideChanged' gemeldet.
/// </summary>
[RequireComponent(typeof(Collider))]
public class BillboardOverlayZone : MonoBehaviour
{
    [SerializeField] private string playerTag = "Player";

    /// <summary>
    /// This set is static and shared by all zones; PlayerInside is true while any zone holds the
    /// player. Being a HashSet, a zone counts once however many enter events it receives.
    /// </summary>
    private static readonly HashSet<BillboardOverlayZone> occupiedZones = new HashSet<BillboardOverlayZone>();
    public static event Action<bool> PlayerInsideChanged;
    public static bool PlayerInside => occupiedZones.Count > 0;

    // Statische Felder beim Start zurücksetzen, damit PlayerInsideChanged-Abonnements
    // nicht überleben und PlayerInside nicht in einem veralteten Zustand startet.
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStaticState()
    {
        occupiedZones.Clear();
        PlayerInsideChanged = null;
    }

    private void Awake()
    {
        if (!GetComponent<Collider>().isTrigger)
        {
            Debug.LogWarning($"[BillboardOverlayZone] Collider auf '{name}' ist kein Trigger – bitte 'Is Trigger' aktivieren.");
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag(playerTag)) return;
        SetOccupied(true);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.CompareTag(playerTag)) return;
        SetOccupied(false);
    }

    /// <summary>
    /// Disabling a zone with the player inside removes it, so PlayerInside does not stay true.
    /// </summary>
    private void OnDisable()
    {
        SetOccupied(false);
    }

    private void SetOccupied(bool occupied)
    {
        bool previousState = PlayerInside;
        if (occupied) occupiedZones.Add(this);
        else occupiedZones.Remove(this);

        // Listeners hear only transitions between "no zone" and "some zone", not moves between
        // overlapping zones.
        if (PlayerInside != previousState)
        {
            PlayerInsideChanged?.Invoke(PlayerInside);
        }
    }
}
