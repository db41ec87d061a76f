/*
 * Payload naming only the Renriren that an exchange analysis is created for.
 */
using System;

[Serializable]
public class CreateExchangeAnalysisDto
{
    public Guid RenrirenId { get; set; }
}
