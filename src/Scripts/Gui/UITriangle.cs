/*
 * Draws one solid triangle in the color of the graphic that fills its rect: the full left edge
 * plus an apex at the middle of the right edge.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class UITriangle : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Clearing first keeps vertices from an earlier rebuild from piling up.
        vh.Clear();

        Rect r = rectTransform.rect;

        UIVertex v = UIVertex.simpleVert;
        v.color = color;

        // 3 Punkte
        v.position = new Vector3(r.xMin, r.yMin); // links unten
        vh.AddVert(v);

        v.position = new Vector3(r.xMin, r.yMax); // links oben
        vh.AddVert(v);

        v.position = new Vector3(r.xMax, r.center.y); // rechts Mitte
        vh.AddVert(v);

        vh.AddTriangle(0, 1, 2);
    }
}
