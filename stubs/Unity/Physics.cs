// Stand-in for the Unity engine (UnityEngine): physics queries over the enabled BoxColliders of active
// objects, each taken as the axis-aligned box around TransformPoint(center) with size times the world scale.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = Vector3.Scale(size, transform.lossyScale);
            Vector3 half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f;
            min = c - half;
            max = c + half;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these four names are known here, and any other name gives -1 or adds no bit to a
        /// mask. Unity reads layer names from the project's tag and layer settings.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Terrain"] = 9, ["Map"] = 10, ["Character"] = 11,
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (Layers.TryGetValue(n, out int l)) mask |= 1 << l;
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        private static IEnumerable<BoxCollider> Boxes(int mask) =>
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Where(b => b.enabled && (mask & (1 << b.gameObject.layer)) != 0);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction query)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Every box the ray enters within <paramref name="maxDistance"/>; a box holding the start is not hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z };
            foreach (BoxCollider box in Boxes(layerMask))
            {
                box.Bounds(out Vector3 min3, out Vector3 max3);
                float[] min = { min3.x, min3.y, min3.z }, max = { max3.x, max3.y, max3.z };
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Mathf.Abs(dir[i]) < 1e-8f) { miss = o[i] < min[i] || o[i] > max[i]; continue; }
                    float t1 = (min[i] - o[i]) / dir[i], t2 = (max[i] - o[i]) / dir[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = i; }
                    far = Mathf.Min(far, t2);
                    miss = near > far;
                }
                if (miss || axis < 0 || near < 0f || near > maxDistance) continue;
                float[] n = new float[3];
                n[axis] = dir[axis] > 0f ? -1f : 1f;
                hits.Add(new RaycastHit { point = origin + d * near, normal = new Vector3(n[0], n[1], n[2]), distance = near, collider = box });
            }
            return hits.ToArray();
        }

        /// <summary>Boxes overlapping the query box (taken as the axis-aligned box around it when turned).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 ex = Vector3.zero;
            foreach (Vector3 axis in new[] { Vector3.right * halfExtents.x, Vector3.up * halfExtents.y, Vector3.forward * halfExtents.z })
            {
                Vector3 a = orientation * axis;
                ex += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
            }
            Vector3 qMin = center - ex, qMax = center + ex;
            return Boxes(layerMask).Where(b =>
            {
                b.Bounds(out Vector3 min, out Vector3 max);
                return min.x < qMax.x && max.x > qMin.x && min.y < qMax.y && max.y > qMin.y && min.z < qMax.z && max.z > qMin.z;
            }).ToArray<Collider>();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query) =>
            OverlapBox(center, halfExtents, orientation, layerMask, query).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Boxes(layerMask).Where(b =>
            {
                b.Bounds(out Vector3 min, out Vector3 max);
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y),
                    Mathf.Clamp(position.z, min.z, max.z));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray<Collider>();
    }
}
