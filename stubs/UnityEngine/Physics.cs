// Stand-in for the Unity engine: physics as plain geometry (queries, push-out, contact and trigger messages), not a physics engine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates physics with geometry only. Simulate adds gravity, pending velocity and damping to
    /// each dynamic Rigidbody and moves it, first shortening the move by a bounds sweep unless
    /// detection is Discrete. It then pushes the body's solid colliders out of overlaps and
    /// compares this step's contact and trigger pairs with the last step's. The resulting messages
    /// are queued and delivered by Dispatch only after every body has moved. Queries and the step
    /// share a collider and body registry that is gathered again when the count or ids of
    /// components change.
    /// </summary>
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = FreezePositionX | FreezePositionY | FreezePositionZ,
        FreezeRotation = FreezeRotationX | FreezeRotationY | FreezeRotationZ,
        FreezeAll = FreezePosition | FreezeRotation
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    // What OnCollisionEnter receives: the other side of the contact.
    public class Collision
    {
        /// <summary>
        /// Unlike Unity's Collision, this one carries no contact points, impulse or relative
        /// velocity, only the other collider and its transform.
        /// </summary>
        internal Collision(Collider other) => collider = other;

        public Collider collider { get; }
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        // Overlaps no deeper than this count as touching.
        private const float Margin = 1e-4f;
        // Pairs this close stay in contact without a new OnCollisionEnter.
        private const float ContactSkin = 0.02f;
        // How far a fast body's sweep lets it reach into what it hits, so that the push-out sees the contact.
        private const float SweepSkin = 0.01f;
        private const int PushIterations = 8;
        // Unity's default dynamic friction, for colliders without a physics material.
        private const float Friction = 0.6f;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<ColliderPair> s_Ignored = new HashSet<ColliderPair>();
        private static Dictionary<ColliderPair, PairRecord> s_Contacts = new Dictionary<ColliderPair, PairRecord>();
        private static Dictionary<ColliderPair, PairRecord> s_ContactsNow = new Dictionary<ColliderPair, PairRecord>();
        private static Dictionary<ColliderPair, PairRecord> s_Triggers = new Dictionary<ColliderPair, PairRecord>();
        private static Dictionary<ColliderPair, PairRecord> s_TriggersNow = new Dictionary<ColliderPair, PairRecord>();

        private static readonly List<Collider> s_Colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static int s_SeenObjects = -1, s_SeenComponents;
        private static long s_SeenIds;

        private static readonly List<Entry> s_Entries = new List<Entry>();
        private static int s_EntryCount;
        private static readonly List<int> s_Own = new List<int>();
        private static readonly List<(GameObject target, string message, object argument)> s_Messages = new List<(GameObject, string, object)>();

        public static Vector3 gravity { get; set; } = DefaultGravity;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!MakeSweep(origin, direction, maxDistance, 0, 0f, Vector3.zero, Quaternion.identity, out PhysicsSweep sweep))
                return false;
            return Query(sweep, layerMask, queryTriggerInteraction, null, out hitInfo) > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (!MakeSweep(origin, direction, maxDistance, 0, 0f, Vector3.zero, Quaternion.identity, out PhysicsSweep sweep))
                return 0;
            return Query(sweep, layerMask, queryTriggerInteraction, results, out _);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (!MakeSweep(origin, direction, maxDistance, 1, radius, Vector3.zero, Quaternion.identity, out PhysicsSweep sweep))
                return 0;
            return Query(sweep, layerMask, queryTriggerInteraction, results, out _);
        }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (!MakeSweep(center, direction, maxDistance, 2, 0f, halfExtents, orientation, out PhysicsSweep sweep))
                return 0;
            return Query(sweep, layerMask, queryTriggerInteraction, results, out _);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 half = PhysicsGeometry.OrientedHalf(Usable(orientation), PhysicsGeometry.Abs(halfExtents));
            RefreshRegistry();
            foreach (Collider collider in s_Colliders)
                if (Accepts(collider, layerMask, queryTriggerInteraction) && collider.OverlapsBox(center, half, 0f))
                    return true;
            return false;
        }

        // Bounds against bounds at the given poses: the smallest move of A out of B, along one world axis.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null)
                return false;
            // Unity measures penetration between the actual shapes at these poses and may return
            // any direction. This stub compares axis-aligned bounds, so rotated boxes, spheres and
            // capsules give a world-axis direction and a depth taken from their bounds.
            Bounds a = colliderA.BoundsAt(positionA, Usable(rotationA));
            Bounds b = colliderB.BoundsAt(positionB, Usable(rotationB));
            return PhysicsGeometry.MinimumSeparation(a, b, 0f, out direction, out distance);
        }

        // Queries read the transforms directly, so there is nothing to bring up to date.
        public static void SyncTransforms()
        {
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null)
                return;
            if (ignore)
                s_Ignored.Add(new ColliderPair(collider1, collider2));
            else
                s_Ignored.Remove(new ColliderPair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 is not null && collider2 is not null && s_Ignored.Contains(new ColliderPair(collider1, collider2));

        internal static void ResetState()
        {
            gravity = DefaultGravity;
            s_Ignored.Clear();
            s_Contacts.Clear();
            s_ContactsNow.Clear();
            s_Triggers.Clear();
            s_TriggersNow.Clear();
            s_Colliders.Clear();
            s_Bodies.Clear();
            s_SeenObjects = -1;
            s_SeenComponents = 0;
            s_SeenIds = 0;
            for (int i = 0; i < s_Entries.Count; i++)
                s_Entries[i].Clear();
            s_EntryCount = 0;
            s_Own.Clear();
            s_Messages.Clear();
        }

        // One fixed step: move the bodies, push them out of what they overlap, then send the messages.
        internal static void Simulate()
        {
            float dt = Time.fixedDeltaTime;
            RefreshRegistry();
            BuildEntries();
            s_ContactsNow.Clear();
            foreach (Rigidbody body in s_Bodies)
            {
                if (body.IsDestroyed || !body.gameObject.activeInHierarchy)
                    continue;
                if (body.isKinematic)
                {
                    body.TakePendingVelocity();
                    continue;
                }
                Step(body, dt);
            }
            UpdateContacts();
            UpdateTriggers();
            for (int i = 0; i < s_EntryCount; i++)
                s_Entries[i].Clear();
            s_EntryCount = 0;
            Dispatch();
        }

        private static bool MakeSweep(Vector3 origin, Vector3 direction, float maxDistance, int kind, float radius, Vector3 halfExtents,
            Quaternion orientation, out PhysicsSweep sweep)
        {
            sweep = default;
            float length = direction.magnitude;
            if (!(length > 1e-9f) || !(maxDistance >= 0f))
                return false;
            sweep = PhysicsSweep.Create(origin, direction / length, maxDistance, kind, radius, halfExtents, Usable(orientation));
            return true;
        }

        private static Quaternion Usable(Quaternion q) =>
            q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < 1e-12f ? Quaternion.identity : q.normalized;

        private static bool Accepts(Collider collider, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (!collider.IsLive || !collider.HasGeometry)
                return false;
            // UseGlobal is treated as Collide, which matches Unity's default, but this stub has no
            // queriesHitTriggers setting that could change it.
            if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                return false;
            return (layerMask & (1 << (collider.gameObject.layer & 31))) != 0;
        }

        // Every accepted collider's first hit along the sweep (into results while there is room); the nearest one.
        private static int Query(in PhysicsSweep sweep, int layerMask, QueryTriggerInteraction queryTriggerInteraction, RaycastHit[] results, out RaycastHit nearest)
        {
            nearest = default;
            RefreshRegistry();
            int count = 0;
            float best = float.PositiveInfinity;
            foreach (Collider collider in s_Colliders)
            {
                if (!Accepts(collider, layerMask, queryTriggerInteraction) || !collider.Cast(sweep, out PhysicsHit hit))
                    continue;
                RaycastHit result = new RaycastHit
                {
                    m_Collider = collider,
                    point = hit.point,
                    normal = hit.normal.normalized,
                    distance = hit.distance
                };
                if (results != null)
                {
                    if (count >= results.Length)
                        break;
                    results[count] = result;
                }
                count++;
                if (hit.distance < best)
                {
                    best = hit.distance;
                    nearest = result;
                }
            }
            return count;
        }

        // The colliders and bodies of the live objects, gathered again whenever a component comes or goes
        // (new components get larger ids, so the count and the sum of ids change together with the set).
        private static void RefreshRegistry()
        {
            List<GameObject> objects = EngineLoop.Objects;
            int components = 0;
            long ids = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                List<Component> list = objects[i].components;
                components += list.Count;
                for (int j = 0; j < list.Count; j++)
                    ids += list[j].id;
            }
            if (objects.Count == s_SeenObjects && components == s_SeenComponents && ids == s_SeenIds)
                return;
            s_SeenObjects = objects.Count;
            s_SeenComponents = components;
            s_SeenIds = ids;
            s_Colliders.Clear();
            s_Bodies.Clear();
            foreach (Component component in EngineLoop.Live<Component>())
            {
                if (component is Collider collider)
                    s_Colliders.Add(collider);
                else if (component is Rigidbody body)
                    s_Bodies.Add(body);
            }
        }

        private static void BuildEntries()
        {
            s_EntryCount = 0;
            foreach (Collider collider in s_Colliders)
            {
                if (!collider.IsLive || !collider.HasGeometry)
                    continue;
                if (s_EntryCount == s_Entries.Count)
                    s_Entries.Add(new Entry());
                Entry entry = s_Entries[s_EntryCount++];
                entry.collider = collider;
                entry.mesh = collider as MeshCollider;
                entry.trigger = collider.isTrigger;
                entry.body = BodyOf(collider);
                entry.Refresh();
            }
        }

        // The collider's attachedRigidbody, found without the general component search (its chain is active).
        private static Rigidbody BodyOf(Collider collider)
        {
            for (Transform node = collider.transform; node is not null; node = node.parent)
                foreach (Component component in node.gameObject.components)
                    if (component is Rigidbody body && !body.IsDestroyed)
                        return body;
            return null;
        }

        private static void CollectOwn(Rigidbody body)
        {
            s_Own.Clear();
            for (int i = 0; i < s_EntryCount; i++)
                if (ReferenceEquals(s_Entries[i].body, body))
                    s_Own.Add(i);
        }

        private static void Step(Rigidbody body, float dt)
        {
            Vector3 v = body.linearVelocity;
            if (body.useGravity)
                v += gravity * dt;
            v += body.TakePendingVelocity();
            v *= 1f / (1f + Mathf.Max(0f, body.linearDamping) * dt);
            v = body.FreezeLinear(v);
            Vector3 w = body.FreezeAngular(body.angularVelocity * (1f / (1f + Mathf.Max(0f, body.angularDamping) * dt)));
            body.angularVelocity = w;

            CollectOwn(body);
            Vector3 move = v * dt;
            if (body.collisionDetectionMode != CollisionDetectionMode.Discrete)
                move = LimitBySweep(body, move);
            Transform transform = body.transform;
            if (move.sqrMagnitude > 0f)
                transform.position += move;
            float speed = w.magnitude;
            if (speed > 0f)
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
            foreach (int i in s_Own)
                s_Entries[i].Refresh();
            // A body whose velocity a script set for this step (the player's controller) moves as the script says.
            body.linearVelocity = PushOut(body, v, !body.velocitySet);
            body.velocitySet = false;
            foreach (int i in s_Own)
                s_Entries[i].Refresh();
        }

        // A fast body does not pass through what lies on its way: it stops just inside the first thing its
        // bounds would meet, and the push-out then puts it against it.
        private static Vector3 LimitBySweep(Rigidbody body, Vector3 move)
        {
            float length = move.magnitude;
            bool any = false;
            Bounds union = default;
            foreach (int i in s_Own)
            {
                Entry own = s_Entries[i];
                if (own.trigger)
                    continue;
                if (!any)
                    union = own.bounds;
                else
                    union.Encapsulate(own.bounds);
                any = true;
            }
            if (!any || length <= Mathf.Min(union.extents.x, Mathf.Min(union.extents.y, union.extents.z)))
                return move;
            Vector3 direction = move / length;
            // Unity's continuous detection sweeps the colliders' own shapes. This stub sweeps one
            // unrotated box enclosing all of the body's solid colliders, so a round or rotated
            // body stops where that box would first meet something.
            PhysicsSweep sweep = PhysicsSweep.Create(union.center, direction, length, 2, 0f, union.extents, Quaternion.identity);
            Vector3 sweptMin = Vector3.Min(union.min, union.min + move), sweptMax = Vector3.Max(union.max, union.max + move);
            float best = float.PositiveInfinity;
            for (int j = 0; j < s_EntryCount; j++)
            {
                Entry other = s_Entries[j];
                if (other.trigger || ReferenceEquals(other.body, body)
                    || !PhysicsGeometry.RangesMeet(sweptMin, sweptMax, other.bounds.min, other.bounds.max) || IgnoredByAny(other.collider))
                    continue;
                if (other.collider.Cast(sweep, out PhysicsHit hit) && hit.distance > 0f && hit.distance < best)
                    best = hit.distance;
            }
            return best < length ? direction * Mathf.Min(length, best + SweepSkin) : move;
        }

        private static bool IgnoredByAny(Collider other)
        {
            if (s_Ignored.Count == 0)
                return false;
            foreach (int i in s_Own)
                if (!s_Entries[i].trigger && s_Ignored.Contains(new ColliderPair(s_Entries[i].collider, other)))
                    return true;
            return false;
        }

        // Pushes the body's solid colliders out of every other solid collider, one overlap at a time (face
        // contacts first, then the shallowest) and testing again after each push, so that a body resting on
        // a top face is not pushed sideways by the side faces at its edge; returns the velocity without its
        // parts into the pushes and, with friction, slowed along the surfaces.
        private static Vector3 PushOut(Rigidbody body, Vector3 v, bool friction)
        {
            for (int iteration = 0; iteration < PushIterations; iteration++)
            {
                float bestDepth = float.PositiveInfinity;
                Vector3 bestNormal = Vector3.zero;
                bool bestFace = false;
                Entry bestOwn = null, bestOther = null;
                foreach (int i in s_Own)
                {
                    Entry own = s_Entries[i];
                    if (own.trigger)
                        continue;
                    Vector3 center = own.bounds.center, extents = own.bounds.extents;
                    for (int j = 0; j < s_EntryCount; j++)
                    {
                        Entry other = s_Entries[j];
                        // Layers play no part in collisions here: every pair of solid colliders
                        // collides, as under Unity's default layer matrix, and there is no matrix
                        // to change that.
                        if (other.trigger || ReferenceEquals(other.body, body)
                            || !PhysicsGeometry.BoxesOverlap(center, extents, other.bounds.center, other.bounds.extents, Margin))
                            continue;
                        if (s_Ignored.Count > 0 && s_Ignored.Contains(new ColliderPair(own.collider, other.collider)))
                            continue;
                        if (!Contact(own, other, out float depth, out Vector3 normal, out bool face))
                            continue;
                        if (bestOwn == null || face && !bestFace || face == bestFace && depth < bestDepth)
                        {
                            bestDepth = depth;
                            bestNormal = normal;
                            bestFace = face;
                            bestOwn = own;
                            bestOther = other;
                        }
                    }
                }
                if (bestOwn == null)
                    break;
                Vector3 push = body.FreezeLinear(bestNormal * bestDepth);
                if (push.sqrMagnitude == 0f)
                    break;
                body.transform.position += push;
                foreach (int i in s_Own)
                    s_Entries[i].Shift(push);
                float into = Vector3.Dot(v, bestNormal);
                if (into < 0f)
                {
                    v -= bestNormal * into;
                    // Friction: the part along the surface loses at most Friction times the speed taken into it.
                    float slide = v.magnitude;
                    if (friction && slide > 0f)
                        v -= v * (Mathf.Min(slide, -Friction * into) / slide);
                }
                ColliderPair pair = new ColliderPair(bestOwn.collider, bestOther.collider);
                if (!s_ContactsNow.ContainsKey(pair))
                    s_ContactsNow[pair] = new PairRecord(bestOwn.collider, bestOther.collider, body, bestOther.body);
            }
            return v;
        }

        // How far and along which normal the body's collider must move out of the other: a sphere or capsule
        // by its rounded shape against mesh triangles and boxes, anything else by its bounds (against a mesh:
        // the depth of the bounds behind each triangle's plane). Face contacts go before edge contacts.
        private static bool Contact(Entry own, Entry other, out float depth, out Vector3 normal, out bool face)
        {
            face = true;
            if (other.shape != null)
            {
                if (own.round)
                    return other.shape.RoundShallowest(own.p0, own.p1, own.radius, Margin, out depth, out normal, out face);
                return other.shape.Shallowest(own.bounds.center, own.bounds.extents, Margin, out depth, out normal);
            }
            if (own.round && other.collider is BoxCollider box)
            {
                if (box.RoundContact(own.p0, own.p1, own.radius, Margin, out depth, out normal, out face, out bool inside))
                    return true;
                if (!inside)
                    return false;
                face = true;
            }
            // For anything other than a sphere or capsule against a box or mesh, the push-out uses
            // world-aligned bounds, so a rotated box collides as the box enclosing it, unlike
            // Unity, which uses the oriented shape.
            return PhysicsGeometry.MinimumSeparation(own.bounds, other.bounds, Margin, out normal, out depth);
        }

        // Contacts that began this step send OnCollisionEnter to both sides; a pair still touching stays in contact.
        private static void UpdateContacts()
        {
            // Only OnCollisionEnter is sent. Unlike Unity, no OnCollisionStay follows while a pair
            // stays in contact, and no OnCollisionExit is sent when it separates.
            foreach (KeyValuePair<ColliderPair, PairRecord> previous in s_Contacts)
            {
                if (s_ContactsNow.ContainsKey(previous.Key))
                    continue;
                PairRecord record = previous.Value;
                if (StillTouching(record.a, record.b))
                    s_ContactsNow[previous.Key] = record;
            }
            foreach (KeyValuePair<ColliderPair, PairRecord> now in s_ContactsNow)
            {
                if (s_Contacts.ContainsKey(now.Key))
                    continue;
                PairRecord record = now.Value;
                Send(record.a, record.bodyA, "OnCollisionEnter", new Collision(record.b));
                Send(record.b, record.bodyB, "OnCollisionEnter", new Collision(record.a));
            }
            (s_Contacts, s_ContactsNow) = (s_ContactsNow, s_Contacts);
            s_ContactsNow.Clear();
        }

        private static bool StillTouching(Collider a, Collider b)
        {
            if (!a.IsLive || !b.IsLive || a.isTrigger || b.isTrigger || !a.HasGeometry || !b.HasGeometry)
                return false;
            if (s_Ignored.Contains(new ColliderPair(a, b)))
                return false;
            Bounds ba = a.ComputeBounds(), bb = b.ComputeBounds();
            Vector3 skin = new Vector3(ContactSkin, ContactSkin, ContactSkin);
            if (!PhysicsGeometry.BoxesOverlap(ba.center, ba.extents + skin, bb.center, bb.extents, 0f))
                return false;
            if (b is MeshCollider meshB && !(a is MeshCollider))
                return meshB.Shape.AnyOverlap(ba.center, ba.extents + skin, 0f);
            if (a is MeshCollider meshA && !(b is MeshCollider))
                return meshA.Shape.AnyOverlap(bb.center, bb.extents + skin, 0f);
            return true;
        }

        // Trigger pairs (a trigger and any collider, a body on either side): Enter, Stay each step, Exit.
        private static void UpdateTriggers()
        {
            s_TriggersNow.Clear();
            for (int i = 0; i < s_EntryCount; i++)
            {
                Entry trigger = s_Entries[i];
                if (!trigger.trigger)
                    continue;
                for (int j = 0; j < s_EntryCount; j++)
                {
                    Entry other = s_Entries[j];
                    if (j == i || other.trigger && j < i)
                        continue;
                    if (trigger.body == null && other.body == null || trigger.body != null && ReferenceEquals(trigger.body, other.body))
                        continue;
                    if (!PhysicsGeometry.BoxesOverlap(trigger.bounds.center, trigger.bounds.extents, other.bounds.center, other.bounds.extents, 0f))
                        continue;
                    if (other.shape != null && trigger.shape == null && !other.shape.AnyOverlap(trigger.bounds.center, trigger.bounds.extents, 0f))
                        continue;
                    if (trigger.shape != null && other.shape == null && !trigger.shape.AnyOverlap(other.bounds.center, other.bounds.extents, 0f))
                        continue;
                    ColliderPair pair = new ColliderPair(trigger.collider, other.collider);
                    if (s_Ignored.Count > 0 && s_Ignored.Contains(pair))
                        continue;
                    s_TriggersNow[pair] = new PairRecord(trigger.collider, other.collider, trigger.body, other.body);
                }
            }
            foreach (KeyValuePair<ColliderPair, PairRecord> now in s_TriggersNow)
            {
                string message = s_Triggers.ContainsKey(now.Key) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(now.Value.a, now.Value.bodyA, message, now.Value.b);
                Send(now.Value.b, now.Value.bodyB, message, now.Value.a);
            }
            foreach (KeyValuePair<ColliderPair, PairRecord> previous in s_Triggers)
            {
                if (s_TriggersNow.ContainsKey(previous.Key))
                    continue;
                Send(previous.Value.a, previous.Value.bodyA, "OnTriggerExit", previous.Value.b);
                Send(previous.Value.b, previous.Value.bodyB, "OnTriggerExit", previous.Value.a);
            }
            (s_Triggers, s_TriggersNow) = (s_TriggersNow, s_Triggers);
            s_TriggersNow.Clear();
        }

        // To the collider's object, and to its body's object when that is another one.
        private static void Send(Collider collider, Rigidbody body, string message, object argument)
        {
            GameObject target = collider.gameObject;
            if (target is not null)
                s_Messages.Add((target, message, argument));
            if (body is not null && body.gameObject is not null && !ReferenceEquals(body.gameObject, target))
                s_Messages.Add((body.gameObject, message, argument));
        }

        private static void Dispatch()
        {
            if (s_Messages.Count == 0)
                return;
            var messages = s_Messages.ToArray();
            s_Messages.Clear();
            foreach (var (target, message, argument) in messages)
                target.SendEngineMessage(message, argument);
        }

        // A collider of this step with its body and bounds (and, for a mesh, its world triangles).
        private sealed class Entry
        {
            internal Collider collider;
            internal Rigidbody body;
            internal ColliderMeshCache shape;
            internal MeshCollider mesh;
            internal Bounds bounds;
            internal bool trigger;
            internal bool round;
            internal Vector3 p0, p1;
            internal float radius;

            internal void Refresh()
            {
                bounds = collider.ComputeBounds();
                shape = mesh != null ? mesh.Shape : null;
                round = body is not null && collider.RoundShape(out p0, out p1, out radius);
            }

            internal void Shift(Vector3 offset)
            {
                Bounds moved = bounds;
                moved.center += offset;
                bounds = moved;
                p0 += offset;
                p1 += offset;
            }

            internal void Clear()
            {
                collider = null;
                body = null;
                shape = null;
                mesh = null;
            }
        }

        private readonly struct PairRecord
        {
            internal readonly Collider a, b;
            internal readonly Rigidbody bodyA, bodyB;

            internal PairRecord(Collider a, Collider b, Rigidbody bodyA, Rigidbody bodyB)
            {
                this.a = a;
                this.b = b;
                this.bodyA = bodyA;
                this.bodyB = bodyB;
            }
        }

        // Two colliders in either order, by reference.
        private readonly struct ColliderPair : IEquatable<ColliderPair>
        {
            private readonly Collider m_A, m_B;

            internal ColliderPair(Collider a, Collider b)
            {
                m_A = a;
                m_B = b;
            }

            public bool Equals(ColliderPair other) =>
                ReferenceEquals(m_A, other.m_A) && ReferenceEquals(m_B, other.m_B)
                || ReferenceEquals(m_A, other.m_B) && ReferenceEquals(m_B, other.m_A);

            public override bool Equals(object obj) => obj is ColliderPair other && Equals(other);

            public override int GetHashCode() => RuntimeHelpers.GetHashCode(m_A) ^ RuntimeHelpers.GetHashCode(m_B);
        }
    }
}
