/*
 * Data model for a role on a map: its name, description, linked collab, whether it is the player's
 * own role, its map coordinates and a tint color string.
 */
using System;

[Serializable]
public class Role
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Description { get; set; }

    // Verknüpfung zum Collab
    public Guid CollabId { get; set; }

    // true = die eigene Rolle
    public bool IsYou { get; set; }

    public float MapX { get; set; }
    public float MapY { get; set; }

    // Farbe der Rolle
    public string TintColor { get; set; }
}
