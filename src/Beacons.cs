/*
 * Keeps Unity world markers in step with GhostState. Each Update walks the records and shows a
 * last-seen and an estimate marker for every hidden, non-allowed player. Markers left over from
 * players who no longer qualify are destroyed. _markers holds the live markers, and _stale is a
 * reused scratch list of keys to drop. Each marker is a root object with a tall thin pillar and a
 * pulsing orb, built from primitives with their colliders removed. Turning off the Beacons or
 * Enabled setting removes them all.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GhostBuster
{
    // World markers for invisible players.
    //   Amber (red for a leak): last place the ghost was seen.
    //   Cyan:  running estimate of where the ghost is, from its props.
    internal static class Beacons
    {
        // Key: id*2 for the last-seen marker, id*2+1 for the estimate marker.
        private sealed class Marker
        {
            /// <summary>
            /// Top object; destroying it removes the pillar and orb with it.
            /// </summary>
            public GameObject Root;
            /// <summary>
            /// Scaled each frame for the pulse.
            /// </summary>
            public Transform Orb;
            /// <summary>
            /// Colour the marker was built with, compared in Show to detect a change.
            /// </summary>
            public Color Color;
        }

        /// <summary>
        /// Example key: player id 5 gives 10 for last-seen and 11 for the estimate. Even and odd
        /// keys never collide.
        /// </summary>
        private static readonly Dictionary<int, Marker> _markers = new Dictionary<int, Marker>();
        /// <summary>
        /// Keys are copied here so that entries can be removed without changing the dictionary
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<int> _stale = new List<int>();

        private static readonly Color Amber = new Color(1f, 0.65f, 0.10f, 1f);

        private static readonly Color Cyan = new Color(0.2f, 0.9f, 1f, 1f);

        private static readonly Color Red = new Color(1f, 0.2f, 0.2f, 1f);

        internal static void Update(float now)
        {
            if (!Settings.Beacons.Value || !Settings.Enabled.Value)
            {
                HideAll();
                return;
            }
            // Every existing key starts as stale; keys still in use are struck off below, and
            // whatever remains is destroyed.
            _stale.Clear();
            foreach (int k in _markers.Keys)
            {
                _stale.Add(k);
            }
            foreach (GhostRecord r in GhostState.Records.Values)
            {
                if (!r.Hidden || r.Friend)
                {
                    continue;
                }
                if (r.HasLastSeen)
                {
                    // A leak marker is red and has a larger orb radius (0.45 against 0.30).
                    Show(r.Id * 2, r.LastSeen, r.LastSeenIsLeak ? Red : Amber, r.LastSeenIsLeak ? 0.45f : 0.30f, now);
                }
                if (r.HasEstimate)
                {
                    Show(r.Id * 2 + 1, r.Estimate, Cyan, 0.50f, now);
                }
                // Both keys are struck off whenever the record is hidden and not allowed,
                // whichever markers it has this frame.
                _stale.Remove(r.Id * 2);
                _stale.Remove(r.Id * 2 + 1);
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                Destroy(_stale[i]);
            }
        }

        internal static void HideAll()
        {
            if (_markers.Count == 0)
            {
                return;
            }
            _stale.Clear();
            foreach (int k in _markers.Keys)
            {
                _stale.Add(k);
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                Destroy(_stale[i]);
            }
        }

        private static void Show(int key, Vector3 pos, Color color, float orbRadius, float now)
        {
            Marker m;
            // A destroyed Unity object compares equal to null, so a marker whose Root is gone is
            // rebuilt, and so is one whose colour changed (a sighting that became a leak).
            if (!_markers.TryGetValue(key, out m) || m.Root == null || !m.Color.Equals(color))
            {
                // Color is applied only when the marker is created.
                Destroy(key);
                m = Create(color, orbRadius);
                if (m == null)
                {
                    return;
                }
                _markers[key] = m;
            }
            // Position is set on every call, so the marker follows a moving estimate.
            m.Root.transform.position = pos;
            if (m.Orb != null)
            {
                // The orb diameter swings between 0.75 and 1.25 of its base size. For radius 0.5,
                // the 1 m orb ranges from 0.75 m to 1.25 m, with a period of 2π/4 ≈ 1.57 s.
                float s = orbRadius * 2f;
                // Slow pulse so it is obviously live.
                float pulse = 1f + 0.25f * Mathf.Sin(now * 4f);
                m.Orb.localScale = new Vector3(s * pulse, s * pulse, s * pulse);
            }
        }

        /// <summary>
        /// Returns null on any exception; Show then skips this frame and tries again on the next
        /// one.
        /// </summary>
        private static Marker Create(Color color, float orbRadius)
        {
            try
            {
                Marker m = new Marker { Color = color };
                m.Root = new GameObject("GhostBuster_Beacon");
                // Vertical pillar so it is visible from across a room.
                GameObject pillar = Prim(PrimitiveType.Cylinder, m.Root.transform,
                    new Vector3(0f, 15f, 0f), new Vector3(0.06f, 15f, 0.06f), color);
                pillar.name = "Pillar";
                GameObject orb = Prim(PrimitiveType.Sphere, m.Root.transform,
                    new Vector3(0f, 1f, 0f), new Vector3(orbRadius * 2f, orbRadius * 2f, orbRadius * 2f), color);
                orb.name = "Orb";
                m.Orb = orb.transform;
                return m;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static GameObject Prim(PrimitiveType type, Transform parent, Vector3 localPos,
            Vector3 localScale, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                Object.Destroy(col); // a marker must never be physically solid
            }
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            Renderer rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
                // Reading material gives this renderer its own instance, so setting the colour
                // affects no other object.
                Material mat = rend.material;
                if (mat != null)
                {
                    mat.color = color;
                    try
                    {
                        // Also sets _BaseColor for shaders that read that property instead of the
                        // main colour; a failure here is ignored.
                        mat.SetColor("_BaseColor", color);
                    }
                    catch (System.Exception) { }
                }
            }
            return go;
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame, but the entry is removed at once. An
        /// unknown key does nothing.
        /// </summary>
        private static void Destroy(int key)
        {
            Marker m;
            if (_markers.TryGetValue(key, out m))
            {
                try
                {
                    if (m.Root != null)
                    {
                        Object.Destroy(m.Root);
                    }
                }
                catch (System.Exception) { }
                _markers.Remove(key);
            }
        }
    }
}
