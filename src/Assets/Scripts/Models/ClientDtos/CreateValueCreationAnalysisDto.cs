/*
 * Payload naming only the Renriren that a value creation analysis is created for.
 */
using System;

[Serializable]
public class CreateValueCreationAnalysisDto
{
    public Guid RenrirenId { get; set; }
}
