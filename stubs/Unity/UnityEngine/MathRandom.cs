// Stand-in for the Unity engine: UnityEngine.Random (only what the scripts draw).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        private static float Value()
        {
            lock (Source) return (float)Source.NextDouble();
        }

        // Hue, saturation and value drawn between their bounds, alpha 1, as Unity.
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, Value());
            float s = Mathf.Lerp(saturationMin, saturationMax, Value());
            float v = Mathf.Lerp(valueMin, valueMax, Value());
            Color color = Color.HSVToRGB(h, s, v, true);
            color.a = 1f;
            return color;
        }
    }
}
