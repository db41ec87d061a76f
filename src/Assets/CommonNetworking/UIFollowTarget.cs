/*
 * Keeps this object at a fixed world offset from a target set through SetTarget, recomputed every
 * LateUpdate. Optionally turns it level so its forward points away from the "Player"-tagged object
 * found at Start.
 */
using UnityEngine;

public class UIFollowTarget : MonoBehaviour
{
    [SerializeField] private Vector3 offset = new Vector3(0, 2f, 0);
    [SerializeField] private bool lookAtPlayer = true;
    
    private Transform targetTransform;
    private Transform playerTransform;

    private void Start()
    {
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player != null)
        {
            playerTransform = player.transform;
        }
    }

    public void SetTarget(Transform newTarget)
    {
        targetTransform = newTarget;
        UpdatePosition();
    }

    private void LateUpdate()
    {
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        if (targetTransform == null) return;

     
        transform.position = targetTransform.position + offset;

        if (lookAtPlayer && playerTransform != null)
        {

           
            Vector3 lookDir = transform.position - playerTransform.position;
            lookDir.y = 0; 
            
            // Zeroing y keeps the rotation level; the threshold skips LookRotation when the object
            // is almost directly above the player.
            if (lookDir.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(lookDir);
            }
        }
    }
}
