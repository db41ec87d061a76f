/*
 * Payload naming only the Renriren that an impact analysis is created for.
 */
using System;

[Serializable]
public class CreateImpactAnalysisDto
{
    public Guid RenrirenId { get; set; }
}
