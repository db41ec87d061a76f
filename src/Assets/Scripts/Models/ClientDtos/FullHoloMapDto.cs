/*
 * HoloMap snapshot with its id, creation time, owner, roles and flows, where both lists start
 * empty.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class FullHoloMapDto
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid OwnerId { get; set; }
    public List<Role> Roles { get; set; } = new();
    public List<Flow> Flows { get; set; } = new();
}
