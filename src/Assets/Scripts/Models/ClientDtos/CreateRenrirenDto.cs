/*
 * Payload linking a tool instance to the Renriren whose id is given in RENRIRENId.
 */
using System;

[Serializable]
public class CreateRenrirenDto
{
    public Guid ToolInstanceId { get; set; }
    public Guid RENRIRENId { get; set; }
}
