using UnityEngine;

namespace GalriDex
{
    public class SpineProxy : MonoBehaviour
    {
        // The Spine bone we want to control with our rotations
        [SerializeField]
        private Transform originalSpine;

        // The offset rotation. This allows us to keep the original rotation of the Spine bone
        // which isn't aligned with how we want Unity to rotate
        private Quaternion rotationOffset = Quaternion.identity;

        /// <summary>
        /// The offset is captured once, so the proxy and the bone must be in matching poses at
        /// Awake.
        /// </summary>
        private void Awake()
        {
            // Materialize the rotation offset
            if (originalSpine != null)
                rotationOffset = Quaternion.Inverse(transform.rotation) * originalSpine.rotation;
        }

        // We update our rotations in LateUpdate()
        private void LateUpdate()
        {
            // LateUpdate runs after animation, so this write overrides the bone's animated
            // rotation each frame.
            if (originalSpine == null)
                return;

            // Let's tell the Spine bone how to rotate based on our rotation offset
            originalSpine.rotation = transform.rotation * rotationOffset;
        }
    }
}
