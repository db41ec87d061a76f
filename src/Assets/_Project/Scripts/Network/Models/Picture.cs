/*
 * Data model for a named picture with a sprite path and its placement data.
 */
using System;

[Serializable]
public class Picture
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string SpritePath { get; set; }
    public UnityVisualization Position { get; set; } = new UnityVisualization();
}
