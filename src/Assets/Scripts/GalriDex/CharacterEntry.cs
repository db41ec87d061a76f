/*
 * Serializable references for one character: its object, transform, animator, both feet, and the
 * spine proxy bone and UI button filled in at runtime.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GalriDex
{
    [System.Serializable]
    public class CharacterEntry
    {
        public GameObject characterObject;
        public Transform characterTransform;
        public Animator animator;
        public Transform leftFoot;
        public Transform rightFoot;
        [HideInInspector] public Transform spineProxyBone;
        [HideInInspector] public Button characterButton;
    }
}
