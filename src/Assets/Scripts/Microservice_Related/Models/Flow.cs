/*
 * Data model for a directed flow between two roles, referenced by their ids, with a label and
 * flags for tangible, new and fulfilled.
 */
using System;

[Serializable]
public class Flow
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }

    public Guid FromRoleId { get; set; }
    public Guid ToRoleId { get; set; }

    public string Label { get; set; }
    public bool IsTangible { get; set; }
    public bool IsNew { get; set; }
    public bool IsFullfilled { get; set; }
}
