// Stand-in for the Unity engine: LayerMask and the project's layer names.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        // Unity's built-in layers, then the game's own (their indices are this stand-in's choice:
        // the project settings with Unity's layer table are not in the repository).
        private static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[6] = "Player";
            names[7] = "InteractibleSolid";
            names[8] = "UICanvas";
            return names;
        }

        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // -1 when no layer has that name.
        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i] == layerName) return i;
            }
            return -1;
        }

        // "" for an unnamed or invalid layer.
        public static string LayerToName(int layer) =>
            layer >= 0 && layer < Names.Length && Names[layer] != null ? Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
