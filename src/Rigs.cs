/*
 * Each Tick walks the ghost records and picks every hidden, non-allowed player whose rig pose is
 * under a second old. For each one it places a two-line outline (body polyline plus head ring) at
 * the point chosen by Anchor, and it destroys outlines for anyone who no longer qualifies.
 * Outlines are kept in _draws by player id and reused, so later ticks only rewrite line positions
 * and colours. All outlines share one material that GetMaterial builds lazily and that reads
 * RigThroughWalls only when built. ResetMaterial tears everything down so the next Tick rebuilds
 * with current settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GhostBuster
{
    /// <summary>
    /// Draws a thin stick-figure outline of an invisible player's pose (head and hands relative to
    /// the pelvis) at their best-known position.
    ///
    /// Shape:  one continuous body polyline  feet - pelvis - shoulders - hands - head  and a loop for the head.
    /// Each outline is one GameObject per ghost; entries are reused on Draw and destroyed when no
    /// longer wanted.
    /// </summary>
    internal static class Rigs
    {
        /// <summary>
        /// Number of points on the head ring; one extra point is added so the last point equals the
        /// first and the loop closes.
        /// </summary>
        private const int HeadSegments = 20;
        private const float HeadRadius   = 0.11f;
        private const float LineWidth    = 0.035f;

        /// <summary>
        /// Active outlines keyed by player id; an entry whose Root has been destroyed is treated as
        /// missing and recreated in Draw.
        /// </summary>
        private static readonly Dictionary<byte, RigDraw> _draws = new Dictionary<byte, RigDraw>();
        /// <summary>
        /// Scratch list of ids, filled first so that _draws is never changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<byte> _tmp = new List<byte>();

        private static Material _mat;
        /// <summary>
        /// Counts GetMaterial tries; once it reaches 20 no material is sought until ResetMaterial
        /// clears it.
        /// </summary>
        private static int _matAttempts;
        /// <summary>
        /// Reused buffer for the 18 body polyline points, so no array is allocated per ghost per
        /// frame.
        /// </summary>
        private static readonly Vector3[] _body = new Vector3[18];
        internal static int Count { get { return _draws.Count; } }

        /// <summary>
        /// Every outline holds the old material, so all are destroyed before the material is
        /// destroyed; the next Draw creates fresh ones and GetMaterial reads RigThroughWalls again.
        /// </summary>
        internal static void ResetMaterial()
        {
            RemoveAll();
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            _mat = null;
            _matAttempts = 0;
        }

        internal static void RemoveAll()
        {
            _tmp.Clear();
            foreach (KeyValuePair<byte, RigDraw> kv in _draws) _tmp.Add(kv.Key);
            for (int i = 0; i < _tmp.Count; i++) Remove(_tmp[i]);
        }

        /// <summary>Show/remove every outline to match current state.</summary>
        internal static void Tick(float now)
        {
            // If either switch is off, no ghost is drawn, every existing id stays in _tmp and all
            // outlines are removed below.
            bool want = Settings.RigEnabled.Value && Settings.Enabled.Value;

            _tmp.Clear();
            foreach (KeyValuePair<byte, RigDraw> kv in _draws) _tmp.Add(kv.Key);

            if (want)
            {
                foreach (GhostRecord r in GhostState.Records.Values)
                {
                    Vector3 anchor; bool live;
                    // Skips visible players, allowed players, and those with no rig pose or one
                    // more than a second old.
                    if (!r.Hidden || r.Friend || !r.HasRig || now - r.RigAt > 1f) continue;
                    if (!Anchor(r, now, out anchor, out live)) continue;
                    Draw(r, anchor, live);
                    // Ids still in _tmp after this loop had an outline but no longer qualify.
                    _tmp.Remove(r.Id);
                }
            }

            for (int i = 0; i < _tmp.Count; i++) Remove(_tmp[i]);
        }

        // ----------------------------------------------------------------------------------
        // Anchor = pelvis position. live = fresh estimate/real-seen (solid) vs best marker (faded).
        // ----------------------------------------------------------------------------------

        private static bool Anchor(GhostRecord r, float now, out Vector3 pos, out bool live)
        {
            // The order of choice is a live estimate under 2.5 s old, then a leaked last-seen
            // position under 1 s old, both drawn solid. Otherwise the best marker from GhostState
            // is used and drawn faded; with none, the ghost gets no outline. The marker label is
            // unused.
            live = false;
            if (r.HasEstimate && r.EstimateLive && now - r.EstimateAt < 2.5f)
            { pos = r.Estimate; live = true; return true; }
            if (r.HasLastSeen && r.LastSeenIsLeak && now - r.LastSeenAt < 1f)
            { pos = r.LastSeen; live = true; return true; }
            string label;
            return GhostState.TryGetBestMarker(r, out pos, out label);
        }

        // ----------------------------------------------------------------------------------
        // Drawing
        // ----------------------------------------------------------------------------------

        private static void Draw(GhostRecord r, Vector3 pelvis, bool live)
        {
            RigDraw d;
            // If Create fails because no material exists yet, the ghost is simply not drawn this
            // tick and is tried again on the next.
            if (!_draws.TryGetValue(r.Id, out d) || d.Root == null)
            {
                d = Create(r);
                if (d == null) return;
                _draws[r.Id] = d;
            }

            // The rig offsets are relative to the pelvis, so the whole figure is translated to the
            // anchor.
            Vector3 head  = pelvis + r.RigHead;
            Vector3 handL = pelvis + r.RigLeft;
            Vector3 handR = pelvis + r.RigRight;

            // Sideways body axis from the head rotation, flattened to the horizontal plane.
            Vector3 side = r.RigHeadRot * Vector3.right;
            side.y = 0f;
            // A flattened axis shorter than 0.1 (head rolled nearly onto its side) falls back to
            // world X, so shoulders and hips still get a width.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right; else side.Normalize();

            Vector3 up    = Vector3.up;

            // Shoulders just below the head, spine between pelvis and shoulders.
            Vector3 shoulders = head - up * 0.14f;
            Vector3 spine     = Vector3.Lerp(pelvis, shoulders, 0.65f);

            Vector3 shoulderL = shoulders - side * 0.19f - up * 0.04f;
            Vector3 shoulderR = shoulders + side * 0.19f - up * 0.04f;
            Vector3 hipL      = pelvis - side * HeadRadius;
            Vector3 hipR      = pelvis + side * HeadRadius;
            // Leg length follows head height above the pelvis: a 0.6 m gap gives 0.75 m legs, 0.3
            // m gives 0.375 raised to 0.45, and 1 m gives 1.25 capped at 1.
            float lower       = Mathf.Clamp((head.y - pelvis.y) * 1.25f, 0.45f, 1f);
            Vector3 footDropL = hipL - up * lower;
            Vector3 footDropR = hipR - up * lower;

            // ONE continuous polyline: feet - pelvis - spine - clavicles - hands, ending below the head.
            _body[0]  = footDropL;       // foot drop L
            _body[1]  = hipL;            // hip L
            _body[2]  = pelvis;          // pelvis
            _body[3]  = hipR;            // hip R
            _body[4]  = footDropR;       // foot drop R
            // One LineRenderer cannot branch, so each limb is drawn out and back: hipR, and later
            // shoulderL and shoulderR, repeat to retrace to the joint.
            _body[5]  = hipR;            // back to the R hip
            _body[6]  = pelvis;          // pelvis
            _body[7]  = spine;
            _body[8]  = shoulders;       // clavicles
            _body[9]  = shoulderL;
            _body[10] = handL;           // L hand (continuous from the L shoulder)
            _body[11] = shoulderL;       // back to the L shoulder
            _body[12] = shoulders;
            _body[13] = shoulderR;
            _body[14] = handR;           // R hand
            _body[15] = shoulderR;       // back to the R shoulder
            _body[16] = shoulders;
            // The stroke ends HeadRadius below the head centre, so the neck reaches the bottom of
            // the head ring.
            _body[17] = head - up * HeadRadius;

            // Outlines that are not live are drawn more transparent.
            Color col = ColorFor(r);
            // Alpha 0.45 marks an anchor taken from a stored marker rather than a fresh position.
            if (!live) col.a = 0.45f;

            try
            {
                // All 18 points and both colours are rewritten every tick, so a reused outline
                // always shows the latest pose.
                d.Body.positionCount = _body.Length;
                for (int i = 0; i < _body.Length; i++) d.Body.SetPosition(i, _body[i]);
                d.Body.startColor = col;
                d.Body.endColor = col;

                // Head ring, facing the local player's view.
                Vector3 headRight = Vector3.right;
                Vector3 headUp = Vector3.up;
                try
                {
                    // The ring is oriented by the local player's head so it faces the viewer; if
                    // BoneLib gives no head or throws, world right and up are used.
                    Transform h = BoneLib.Player.Head;
                    if (h != null) { headRight = h.right; headUp = h.up; }
                }
                catch (System.Exception) { }

                d.Head.positionCount = HeadSegments + 1;
                for (int i = 0; i <= HeadSegments; i++)
                {
                    // With 20 segments each step is 18°, and i = 20 reaches 2π, landing back on
                    // the starting point.
                    float a = i / (float)HeadSegments * Mathf.PI * 2f;
                    d.Head.SetPosition(i, head + (headRight * Mathf.Cos(a) + headUp * Mathf.Sin(a)) * HeadRadius);
                }
                d.Head.startColor = col;
                d.Head.endColor = col;
            }
            catch (System.Exception e) { DebugLog.Error("Rig draw", e); Remove(r.Id); }
        }

        /// <summary>Distinct colour per ghost.</summary>
        private static Color ColorFor(GhostRecord r)
        {
            // The hue is a string hash of GhostId, or of the name when there is none, so a ghost
            // keeps the same colour from frame to frame.
            int h = 17; string s = string.IsNullOrEmpty(r.GhostId) ? r.Name : r.GhostId;
            for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
            // Masking to the low 16 bits gives 0..65535 even if the hash has gone negative;
            // dividing by 65535 makes a hue in 0..1.
            return Color.HSVToRGB((h & 0xFFFF) / 65535f, 0.85f, 1f);
        }

        private static RigDraw Create(GhostRecord r)
        {
            try
            {
                Material mat = GetMaterial();
                // Without a material no outline is made; later ticks retry until GetMaterial stops
                // trying.
                if (mat == null) return null;

                GameObject go = new GameObject("GhostBuster_Rig_" + r.Name);
                // The outline survives scene loads and is freed only through Remove.
                try { UnityEngine.Object.DontDestroyOnLoad(go); } catch (System.Exception) { }

                RigDraw d = new RigDraw();
                d.Root = go;
                d.Body = MakeLine(go, "body", mat);
                d.Head = MakeLine(go, "head", mat);
                return d;
            }
            catch (System.Exception e) { DebugLog.Error("Rig create", e); return null; }
        }

        private static LineRenderer MakeLine(GameObject root, string name, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World-space points mean the parent's transform never moves the lines.
            lr.useWorldSpace = true;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 3;
            lr.startWidth = LineWidth;
            lr.endWidth = LineWidth;
            // Every outline uses the one cached material, so changing it requires ResetMaterial.
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private static void Remove(byte id)
        {
            RigDraw d;
            if (!_draws.TryGetValue(id, out d)) return;
            // The entry is dropped before Destroy, so _draws stays consistent even if Destroy
            // throws.
            _draws.Remove(id);
            try { if (d.Root != null) UnityEngine.Object.Destroy(d.Root); } catch (System.Exception) { }
        }

        private static Material GetMaterial()
        {
            if (_mat != null) return _mat;
            // Each call counts toward the cap, so a missing shader stops being looked up after 20
            // calls instead of every frame.
            if (_matAttempts >= 20) return null;
            _matAttempts++;
            try
            {
                // Only this lookup sets through, so fallback shaders keep their default depth
                // settings; with RigThroughWalls off, Internal-Colored is still tried after
                // Sprites/Default.
                Shader sh = Settings.RigThroughWalls.Value ? Shader.Find("Hidden/Internal-Colored") : null;
                bool through = sh != null;
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Hidden/Internal-Colored");
                if (sh == null) return null;
                Material m = new Material(sh);
                if (through)
                {
                    // Each property is set only if the shader has it, each in its own try so one
                    // failure does not skip the others.
                    try { if (m.HasProperty("_ZTest")) m.SetInt("_ZTest", 8); } catch (System.Exception) { }
                    try { if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0); } catch (System.Exception) { }
                    try { if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0); } catch (System.Exception) { }
                    try { m.renderQueue = 4000; } catch (System.Exception) { }
                }
                _mat = m;
            }
            catch (System.Exception e) { _mat = null; DebugLog.Error("Rig material", e); }
            return _mat;
        }
    }
}
