/*
 * Transform-like placement data made of position, scale and rotation vectors, plus a color string
 * and a material name.
 */
using System;

[Serializable]
public class UnityVisualization
{
    /// <summary>
    /// The three vector fields have no initializer, so they are null on a new instance.
    /// </summary>
    public SerializableVector3 Position;
    public SerializableVector3 Scale;
    public SerializableVector3 Rotation;
    public string ColorHex { get; set; }

    public string Material { get; set; }
}
