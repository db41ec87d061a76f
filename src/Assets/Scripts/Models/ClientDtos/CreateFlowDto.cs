/*
 * Payload for a flow between two roles, with an optional label and a tangibility flag.
 */
using System;

[Serializable]
public class CreateFlowDto
{
    public Guid FromRoleId { get; set; }
    public Guid ToRoleId { get; set; }
    public string? Label { get; set; }
    public bool IsTangible { get; set; }
}
