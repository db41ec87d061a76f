/*
 * Payload placing a named picture with a sprite path at a position in a tool instance, where the
 * sender supplies the picture Id.
 */
using System;

[Serializable]
public class CreatePictureDto
{
    public Guid PictureId { get; set; }
    public Guid ToolInstanceId { get; set; }
    public string Name { get; set; }
    public UnityVisualization Position { get; set; }
    public string SpritePath { get; set; }
}
