/*
 * Data model for a map owned by one user that refers to its roles and flows only by their ids.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class HoloMap
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid OwnerId { get; set; }

    public List<Guid> RoleIds { get; set; } = new List<Guid>();
    public List<Guid> FlowIds { get; set; } = new List<Guid>();
}
