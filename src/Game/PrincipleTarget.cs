/*
 * Holds the principle key that pressing E on this canvas sends to
 * PrincipleManager.StartPresentation.
 */
using UnityEngine;

public class PrincipleTarget : MonoBehaviour
{
    [Header("Welches Prinzip repräsentiert dieses Canvas?")]
    public string principleKey; // Z.B. "1", "2", ... 
}
