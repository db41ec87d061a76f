/*
 * Plain float triple for storing Unity vectors in data models. Implicit conversions in both
 * directions let it be assigned to and from Vector3 directly.
 */
using System;
using UnityEngine;

[Serializable]
public class SerializableVector3
{
    public float X;
    public float Y;
    public float Z;

    public SerializableVector3()
    {
        X = 0f;
        Y = 0f;
        Z = 0f;
    }

    public SerializableVector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public SerializableVector3(Vector3 unityVector)
    {
        X = unityVector.x;
        Y = unityVector.y;
        Z = unityVector.z;
    }

    // Implicit conversion from SerializableVector3 to UnityEngine.Vector3
    public static implicit operator Vector3(SerializableVector3 s)
    {
        // A null s makes this throw NullReferenceException, because the conversion has no null
        // check.
        return new Vector3(s.X, s.Y, s.Z);
    }

    // Implicit conversion from UnityEngine.Vector3 to SerializableVector3
    public static implicit operator SerializableVector3(Vector3 v)
    {
        return new SerializableVector3(v);
    }

    public override string ToString()
    {
        // Each component is rounded to two decimals in the current culture, e.g. (1.234, 0, -2.5)
        // gives "(1.23, 0.00, -2.50)", and a German culture gives commas instead.
        return $"({X:F2}, {Y:F2}, {Z:F2})";
    }
}
