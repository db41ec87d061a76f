/*
 * On each left click, builds a pointer event at the mouse position, raycasts through every active
 * raycaster of the EventSystem and writes all hits as one log message with each object's full
 * hierarchy path. It reads the Input System's Mouse and does nothing when there is no mouse or no
 * press in that frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Diagnose-Werkzeug: listet bei jedem Linksklick alle getroffenen UI-Elemente in
/// Raycast-Reihenfolge (oberster zuerst = bekommt den Klick) plus den jeweils
/// verwendeten Raycaster (module).
/// </summary>
public class PointerRaycastDebug : MonoBehaviour
{
    void Update()
    {
        if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return;

        if (EventSystem.current == null)
        {
            Debug.LogWarning("[RaycastDebug] Kein EventSystem in der Szene.");
            return;
        }

        PointerEventData pointerData = new PointerEventData(EventSystem.current)
        {
            position = Mouse.current.position.ReadValue()
        };

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointerData, results);

        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"[RaycastDebug] Cursor {pointerData.position} — {results.Count} Treffer (oberster zuerst = bekommt den Klick):");
        for (int i = 0; i < results.Count; i++)
        {
            RaycastResult r = results[i];
            string path = r.gameObject != null ? GetPath(r.gameObject.transform) : "<null>";
            sb.AppendLine($"  [{i}] {path}  (sortOrder={r.sortingOrder}, dist={r.distance:F3}, depth={r.depth}, module={r.module})");
        }
        if (results.Count == 0) sb.AppendLine("  (nichts getroffen)");
        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Walks up to the root and puts each parent in front: Label under Button under Canvas gives
    /// Canvas/Button/Label.
    /// </summary>
    static string GetPath(Transform t)
    {
        StringBuilder sb = new StringBuilder(t.name);
        while (t.parent != null)
        {
            t = t.parent;
            sb.Insert(0, t.name + "/");
        }
        return sb.ToString();
    }
}
