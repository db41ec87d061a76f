/*
 * Serializable data for one animation entry: its names, folder placement, clip, props, a
 * spine-proxy opt-out and its generated UI button.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GalriDex
{
    [System.Serializable]
    public class AnimationEntry
    {
        public string displayName;
        public string folderName;
        public string folderPath;
        public int folderLevel;
        public AnimationClip clip;
        public GameObject[] prop;
        public bool disableSpineProxy;

        [HideInInspector] public Button animationButton;
    }
}
