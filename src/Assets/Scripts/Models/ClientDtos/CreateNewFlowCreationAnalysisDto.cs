/*
 * Payload naming only the Renriren that a new-flow-creation analysis is created for.
 */
using System;

[Serializable]
public class CreateNewFlowCreationAnalysisDto
{
    public Guid RenrirenId { get; set; }
}
