/*
 * Every frame after movement, pins this object at a fixed height above its parent and turns it to
 * face the same way as the main camera, so it reads flat on screen.
 */
using UnityEngine;

public class BillboardSphere : MonoBehaviour
{
    [Header("Positionierung")]
    [Tooltip("Fixer Abstand nach oben vom Mittelpunkt der Kugel")]
    public float yOffset = 4000004f;

    private Transform camTransform;

    void Start()
    {
        if (Camera.main != null)
        {
            camTransform = Camera.main.transform;
        }
    }

    void LateUpdate()
    {
        if (camTransform == null || transform.parent == null) return;

        transform.position = transform.parent.position + new Vector3(0f, yOffset, 0f);

        transform.LookAt(transform.position + camTransform.forward);
    }
}
