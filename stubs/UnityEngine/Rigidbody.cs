// Stand-in for the Unity engine: the rigid body as plain state moved by Physics.Simulate (geometry, not a physics engine).
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private Vector3 m_PendingVelocity;
        private Vector3 m_LinearVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get => m_LinearVelocity; set { m_LinearVelocity = value; velocitySet = true; } }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        // Kept until the next physics step, which applies it.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    m_PendingVelocity += force / m_Mass * Time.fixedDeltaTime;
                    break;
                case ForceMode.Acceleration:
                    m_PendingVelocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    m_PendingVelocity += force / m_Mass;
                    break;
                default:
                    m_PendingVelocity += force;
                    break;
            }
        }

        /// <summary>
        /// Moves the transform at once, whereas Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        /// <summary>
        /// Empty here, whereas Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp()
        {
        }

        // Set with the velocity, cleared by the physics step.
        internal bool velocitySet;

        internal Vector3 TakePendingVelocity()
        {
            Vector3 pending = m_PendingVelocity;
            m_PendingVelocity = Vector3.zero;
            return pending;
        }

        // Zeroes the velocity components of frozen world axes.
        internal Vector3 FreezeLinear(Vector3 v)
        {
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        internal Vector3 FreezeAngular(Vector3 w)
        {
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            return w;
        }
    }
}
