// Stand-in for the Unity engine's navigation (UnityEngine.AI): walkable ground is the upward-facing surfaces of solid colliders, clear of obstacles; agents move straight toward their destination over it.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Walkable: a box face or a terrain whose normal is at most about 45° from straight up.
        const float MinUp = 0.7f;

        // Every area is walkable here, so areaMask is not looked at. Ground under an obstacle is not:
        // the mesh is baked for an agent 1.8 m tall and 0.4 m wide.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var found = new List<NavMeshHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                c.GetBox(out var center, out var rot, out var half);
                Vector3 local = Collider.Clamp(Quaternion.Inverse(rot) * (sourcePosition - center), half);
                for (int i = 0; i < 3; i++)
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 n = rot * Collider.With(Vector3.zero, i, s);
                        if (n.y < MinUp) continue;
                        // Nearest point of this face: the clamped point pushed onto the face's plane.
                        Vector3 p = center + rot * Collider.With(local, i, s * Collider.Get(half, i));
                        float d = (p - sourcePosition).magnitude;
                        if (d <= maxDistance) found.Add(new NavMeshHit { position = p, hit = true, distance = d, normal = n });
                    }
                }
            }
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            hit = found.Find(h => !Physics.CheckCapsule(h.position + Vector3.up * 0.45f, h.position + Vector3.up * 1.4f, 0.4f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore));
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        // How far from a point the agent looks for walkable ground to aim at or stand on.
        const float Reach = 2f;

        Vector3 target;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public Vector3 velocity { get; private set; }
        public bool hasPath { get; private set; }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // Jumps to the walkable ground nearest the point, if there is any.
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var ground, Reach, NavMesh.AllAreas)) return false;
            transform.position = ground.position;
            velocity = Vector3.zero;
            return true;
        }

        // The destination is moved onto the walkable ground nearest it.
        public bool SetDestination(Vector3 target)
        {
            if (!enabled || !NavMesh.SamplePosition(target, out var ground, Reach, NavMesh.AllAreas)) return false;
            this.target = ground.position;
            hasPath = true;
            return true;
        }


        internal override void EngineUpdate(float dt)
        {
            if (!enabled || !hasPath || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 pos = transform.position, to = Flat(target - pos);
            float left = to.magnitude;
            // With autoBraking the speed is held to what can still stop at the end.
            float want = autoBraking ? Mathf.Min(speed, Mathf.Sqrt(2f * acceleration * left)) : speed;
            float current = Mathf.MoveTowards(Flat(velocity).magnitude, want, acceleration * dt);
            Vector3 next = pos + (left > 0f ? to.normalized * Mathf.Min(current * dt, left) : Vector3.zero);
            // An obstacle stops it: the walkable ground nearest a step into it lies to one side.
            if (!NavMesh.SamplePosition(next, out var ground, Reach, NavMesh.AllAreas) || Flat(ground.position - next).sqrMagnitude > 1e-4f)
                next = pos;
            else next = ground.position;
            velocity = (next - pos) / dt;
            transform.position = next;
            Vector3 heading = Flat(velocity);
            if (heading.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(heading), angularSpeed * dt);
        }
    }
}
