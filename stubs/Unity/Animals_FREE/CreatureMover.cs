// Stand-in for Animals FREE (ithappy): CreatureMover, which really walks its creature toward the target it is given and turns it to the way it goes;
// with a CharacterController it walks through it, with gravity, so walls stop it and stairs take it up (no animation, no jumping).
using UnityEngine;

namespace ithappy.Animals_FREE
{
    [DisallowMultipleComponent]
    public class CreatureMover : MonoBehaviour
    {
        // Näher als das gilt das Ziel als erreicht: keine Richtung mehr, der Creature bleibt stehen.
        private const float ArriveDistance = 0.001f;

        [Header("Movement")]
        [SerializeField] private float m_WalkSpeed = 2f;
        [SerializeField] private float m_RunSpeed = 4f;
        [SerializeField, Range(0f, 720f)] private float m_RotateSpeed = 360f; // Grad pro Sekunde

        private Vector2 m_Axis;
        private Vector3 m_Target;
        private bool m_IsRun;
        private bool m_IsMoving;

        /// <summary>
        /// Sets the input that <c>Update</c> follows every frame until the next call: <paramref name="axis"/> is the
        /// direction relative to the line from the creature to <paramref name="target"/> (y = toward the target,
        /// x = to its right), clamped to length 1; a zero axis stops the creature. <paramref name="isRun"/> switches
        /// from walking to running speed; jumping is not done here.
        /// </summary>
        public void SetInput(in Vector2 axis, in Vector3 target, in bool isRun, in bool isJump)
        {
            m_Target = target;
            m_IsRun = isRun;

            float sqr = axis.x * axis.x + axis.y * axis.y;
            if (sqr < 1e-8f)
            {
                m_Axis = Vector2.zero;
                m_IsMoving = false;
            }
            else
            {
                m_Axis = sqr > 1f ? axis / Mathf.Sqrt(sqr) : axis;
                m_IsMoving = true;
            }
        }

        private CharacterController m_Controller;
        private float m_FallSpeed;

        private void Awake() => m_Controller = GetComponent<CharacterController>();

        private void Update()
        {
            bool walks = m_Controller != null && m_Controller.enabled;
            // Schwerkraft wie beim Spieler: fällt, bis er steht.
            if (walks) m_FallSpeed = m_Controller.isGrounded ? -2f : m_FallSpeed + Physics.gravity.y * Time.deltaTime;
            Vector3 fall = Vector3.up * (m_FallSpeed * Time.deltaTime);
            if (!m_IsMoving) { if (walks) m_Controller.Move(fall); return; }

            Transform t = transform;
            Vector3 position = t.position;
            Vector3 toTarget = m_Target - position;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            if (distance < ArriveDistance) { if (walks) m_Controller.Move(fall); return; }

            // Eingabe relativ zur Blickrichtung auf das Ziel, in der Ebene.
            Vector3 forward = toTarget / distance;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 movement = right * m_Axis.x + forward * m_Axis.y;
            if (movement.sqrMagnitude < 1e-8f) { if (walks) m_Controller.Move(fall); return; }

            float dt = Time.deltaTime;
            Vector3 step = movement * ((m_IsRun ? m_RunSpeed : m_WalkSpeed) * dt);

            // Nicht über das Ziel hinaus laufen (sonst pendelt der Creature um den Punkt).
            float along = Vector3.Dot(step, forward);
            if (along > distance) step *= distance / along;

            if (walks) m_Controller.Move(step + fall);
            else t.position = position + step;
            TurnToward(t, movement, dt);
        }

        // Dreht um die Hochachse zur Laufrichtung, höchstens m_RotateSpeed Grad pro Sekunde.
        private void TurnToward(Transform t, Vector3 direction, float dt)
        {
            float currentYaw = t.eulerAngles.y;
            float targetYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            float delta = Mathf.DeltaAngle(currentYaw, targetYaw);
            float maxTurn = m_RotateSpeed * dt;
            if (delta > maxTurn) delta = maxTurn;
            else if (delta < -maxTurn) delta = -maxTurn;
            if (Mathf.Abs(delta) > 1e-4f) t.rotation = Quaternion.AngleAxis(delta, Vector3.up) * t.rotation;
        }
    }
}
