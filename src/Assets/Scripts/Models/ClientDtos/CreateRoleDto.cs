/*
 * Payload for a role in a collab, with a name that defaults to empty, an optional description and
 * map coordinates.
 */
using System;

[Serializable]
public class CreateRoleDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid CollabId { get; set; }
    public float MapX { get; set; }
    public float MapY { get; set; }
}
