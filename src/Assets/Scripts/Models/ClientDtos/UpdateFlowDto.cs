/*
 * Flow edit where Label and IsTangible are nullable, but IsNew and IsFullfilled are plain bools
 * that default to false.
 */
using System;

[Serializable]
public class UpdateFlowDto
{
    public string? Label { get; set; }
    public bool? IsTangible { get; set; }
    public bool IsNew { get; set; }
    public bool IsFullfilled { get; set; }
}
