// Stand-in for Unity's physics: box colliders tested as world boxes by Linecast and OverlapBox, and the layer names the mod and the game use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => WorldBox(transform.localToWorldMatrix, center, size * 0.5f);

        internal static Bounds WorldBox(Matrix4x4 m, Vector3 center, Vector3 half)
        {
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[3] = "Player"; names[6] = "Props"; names[8] = "Room";
            names[9] = "InteractableObject"; names[11] = "Colliders"; names[22] = "ScanNode";
            names[26] = "PlaceableShipObjects";
        }

        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        static IEnumerable<BoxCollider> Boxes(int layerMask) =>
            Engine.AllGameObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<BoxCollider>()).Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && !c.isTrigger);

        /// <summary>
        /// Only enabled, non-trigger BoxColliders on active objects count, each tested by its world
        /// axis-aligned bounds, whereas Unity tests all collider shapes and tests rotated boxes
        /// exactly.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Boxes(layerMask).Any(c => SegmentHits(c.bounds, start, end));

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Here a rotated query box is widened to its axis-aligned bounds, while Unity tests
            // the rotated box itself.
            var box = BoxCollider.WorldBox(Matrix4x4.TRS(center, orientation, Vector3.one), Vector3.zero, halfExtents);
            return Boxes(layerMask).Where(c => c.bounds.Intersects(box)).ToArray<Collider>();
        }

        static bool SegmentHits(Bounds b, Vector3 a, Vector3 z)
        {
            float t0 = 0f, t1 = 1f;
            float[] from = { a.x, a.y, a.z }, dir = { z.x - a.x, z.y - a.y, z.z - a.z };
            float[] min = { b.min.x, b.min.y, b.min.z }, max = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-9f) { if (from[i] < min[i] || from[i] > max[i]) return false; continue; }
                float u = (min[i] - from[i]) / dir[i], v = (max[i] - from[i]) / dir[i];
                t0 = Math.Max(t0, Math.Min(u, v));
                t1 = Math.Min(t1, Math.Max(u, v));
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
