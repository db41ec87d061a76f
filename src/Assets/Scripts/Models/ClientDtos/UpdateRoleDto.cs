/*
 * Role edit in which every field is nullable, unlike CreateRoleDto, so any subset of fields may be
 * left null.
 */
using System;

[Serializable]
public class UpdateRoleDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public Guid? CollabId { get; set; }
    public float? MapX { get; set; }
    public float? MapY { get; set; }
}
