/*
 * Draws stick-figure outlines for hidden, non-friend players with a recent rig snapshot, holds the
 * mod's MelonPreferences entries and allowed-player list, and plays beeps built in code. Each
 * frame, Rigs.Tick copies the ids of current drawings into a scratch list, redraws every
 * qualifying record at an anchor position and strikes its id, then destroys whatever ids are left.
 * All line renderers share one material built on first need; ResetMaterial destroys every drawing
 * and drops it, so the next Create builds it again under the current RigThroughWalls value.
 * Settings.Init must run before any entry field is read, because it is the only place those static
 * fields are filled. Sounds creates its audio source and clips on first play.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace GhostBuster
{
    /// <summary>
    /// Stick-figure outline at the best-known position of each hidden player,
    /// built from the rig snapshot last stored for them (HasRig). Drawn locally
    /// with LineRenderers; one root object per player holds a body line and a
    /// head circle.
    /// </summary>
    internal static class Rigs
    {
        /// <summary>
        /// Also used as the cap on material build attempts in GetMaterial, so both limits are 20.
        /// </summary>
        private const int HeadSegments = 20;
        private const float HeadRadius = 0.11f;
        private const float LineWidth = 0.035f;

        /// <summary>
        /// One drawing per player id; an entry can outlive its root object if Unity destroys it,
        /// which Draw detects and rebuilds.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<byte, RigDraw> _draws = new System.Collections.Generic.Dictionary<byte, RigDraw>();
        /// <summary>
        /// Shared scratch list of ids. Keys are copied here before removal because Remove changes
        /// _draws, and changing a Dictionary while enumerating it throws.
        /// </summary>
        private static readonly System.Collections.Generic.List<byte> _tmp = new System.Collections.Generic.List<byte>();
        /// <summary>
        /// Reused every frame to avoid allocation; holds the 18 points of one continuous body
        /// polyline.
        /// </summary>
        private static readonly Vector3[] _body = new Vector3[18];

        private static Material _mat;
        /// <summary>
        /// Counts build attempts since the last reset; once it reaches HeadSegments, GetMaterial
        /// gives up instead of searching for shaders every frame.
        /// </summary>
        private static int _matAttempts;

        internal static int Count { get { return _draws.Count; } }

        /// <summary>Tears everything down and forgets the material; Tick rebuilds next frame.</summary>
        internal static void ResetMaterial()
        {
            RemoveAll();
            _mat = null;
            _matAttempts = 0;
        }

        internal static void RemoveAll()
        {
            _tmp.Clear();
            foreach (System.Collections.Generic.KeyValuePair<byte, RigDraw> kv in _draws) _tmp.Add(kv.Key);
            for (int i = 0; i < _tmp.Count; i++) Remove(_tmp[i]);
        }

        /// <summary>Update rigs for this frame. Rigs are drawn at the player's
        /// best-known position; rigs of players no longer shown are removed.</summary>
        internal static void Tick(float now)
        {
            // With either switch off nothing is drawn, so every existing id stays in _tmp and is
            // destroyed at the end.
            bool active = Settings.RigEnabled.Value && Settings.Enabled.Value;
            _tmp.Clear();
            foreach (System.Collections.Generic.KeyValuePair<byte, RigDraw> kv in _draws) _tmp.Add(kv.Key);

            if (active)
            {
                foreach (GhostRecord r in GhostState.Records.Values)
                {
                    // Only hidden, non-friend players with a rig snapshot no older than 1 second
                    // qualify; anyone else keeps their id in _tmp and loses their drawing.
                    if (!r.Hidden || r.Friend || !r.HasRig || now - r.RigAt > 1f) continue;
                    Vector3 pos;
                    bool live;
                    // No anchor position also means the drawing is removed this frame.
                    if (!Anchor(r, now, out pos, out live)) continue;
                    Draw(r, pos, live);
                    // Striking the id marks the drawing as kept. If Draw failed and removed the
                    // entry itself, this is harmless.
                    _tmp.Remove(r.Id);
                }
            }

            // What remains are drawings not refreshed this frame.
            for (int i = 0; i < _tmp.Count; i++) Remove(_tmp[i]);
        }

        /// <summary>
        /// Picks the anchor in priority order: a live estimate under 2.5 s old, then a leaked
        /// last-seen position under 1 s old, then GhostState's best marker. For example, an
        /// estimate 3 s old and a leak 0.5 s old gives the leak position with live true.
        /// </summary>
        private static bool Anchor(GhostRecord r, float now, out Vector3 pos, out bool live)
        {
            live = false;
            if (r.HasEstimate && r.EstimateLive && now - r.EstimateAt < 2.5f)
            { pos = r.Estimate; live = true; return true; }
            if (r.HasLastSeen && r.LastSeenIsLeak && now - r.LastSeenAt < 1f)
            { pos = r.LastSeen; live = true; return true; }
            string ignored;
            // live stays false on this path, so Draw fades the outline.
            return GhostState.TryGetBestMarker(r, out pos, out ignored);
        }

        private static void Draw(GhostRecord r, Vector3 pelvis, bool live)
        {
            RigDraw d;
            // A Unity object compares equal to null once destroyed, so a root lost elsewhere
            // triggers a fresh Create.
            if (!_draws.TryGetValue(r.Id, out d) || d.Root == null)
            {
                d = Create(r);
                // Create returns null when no material could be built; nothing is stored, and the
                // next frame tries again until the attempt cap.
                if (d == null) return;
                _draws[r.Id] = d;
            }

            // Model: pelvis is the anchor position. Head orientation drives the
            // facing direction used for shoulders and hips.
            Vector3 head = pelvis + r.RigHead;
            // These two points are the far ends of the lines drawn down from the shoulder points
            // sL and sR.
            Vector3 hipL = pelvis + r.RigLeft;
            Vector3 hipR = pelvis + r.RigRight;
            // The head rotation's local X axis, flattened to horizontal, is the axis along which
            // shoulder and hip points are spread.
            Vector3 fwd = r.RigHeadRot * Vector3.right;     // model-forward convention
            fwd.y = 0f;
            // A horizontal length under 0.1 (squared under 0.01) is too small to normalise
            // reliably, so world X is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.right; else fwd.Normalize();
            Vector3 up = Vector3.up;

            Vector3 neck = head - up * 0.14f;
            // Chest sits 65% of the way from pelvis to neck.
            Vector3 chest = Vector3.Lerp(pelvis, neck, 0.65f);
            Vector3 sL = neck - fwd * 0.19f - up * 0.04f;
            Vector3 sR = neck + fwd * 0.19f - up * 0.04f;
            // Hip points sit HeadRadius (0.11 m) either side of the pelvis.
            Vector3 hL = pelvis - fwd * HeadRadius;
            Vector3 hR = pelvis + fwd * HeadRadius;
            // Legs drop straight down from the hips, scaled by the head height.
            float drop = Mathf.Clamp((head.y - pelvis.y) * 1.25f, 0.45f, 1f);
            Vector3 kL = hL - up * drop;
            Vector3 kR = hR - up * drop;

            // Order traces one unbroken path: left knee, hips, right knee, back up to pelvis,
            // chest, neck, out to each shoulder and its end point and back to the neck, then up to
            // the bottom of the head circle. Retracing segments lets a single LineRenderer draw a
            // branching figure.
            _body[0] = kL; _body[1] = hL; _body[2] = pelvis; _body[3] = hR; _body[4] = kR;
            _body[5] = hR; _body[6] = pelvis; _body[7] = chest; _body[8] = neck;
            _body[9] = sL; _body[10] = hipL; _body[11] = sL; _body[12] = neck;
            _body[13] = sR; _body[14] = hipR; _body[15] = sR; _body[16] = neck;
            _body[17] = head - up * HeadRadius;

            Color c = ColorFor(r);
            // Outlines placed at a marker rather than a live position are drawn at 45% alpha.
            if (!live) c.a = 0.45f;

            try
            {
                d.Body.positionCount = _body.Length;
                for (int i = 0; i < _body.Length; i++) d.Body.SetPosition(i, _body[i]);
                d.Body.startColor = c; d.Body.endColor = c;

                // The head circle lies in the plane of the local player's head right and up axes,
                // so it faces the viewer; world X and Y are used if that head is missing or
                // throws.
                Vector3 right = Vector3.right, up2 = Vector3.up;
                try
                {
                    Transform hp = Player.Head;
                    if (hp != null) { right = hp.right; up2 = hp.up; }
                }
                catch (System.Exception) { }
                // 21 points for 20 segments: the last point, at angle 2π, repeats the first and
                // closes the circle.
                d.Head.positionCount = HeadSegments + 1;
                for (int i = 0; i <= HeadSegments; i++)
                {
                    float a = i / (float)HeadSegments * Mathf.PI * 2f;
                    d.Head.SetPosition(i, head + (right * Mathf.Cos(a) + up2 * Mathf.Sin(a)) * HeadRadius);
                }
                d.Head.startColor = c; d.Head.endColor = c;
            }
            catch (System.Exception e) { DebugLog.Error("Rig draw", e); Remove(r.Id); }
        }

        /// <summary>
        /// Gives each player a stable hue: GhostId is hashed when present, otherwise Name. For key
        /// "A", h = 17*31+65 = 592 and hue = 592/65535 ≈ 0.009. Overflow wraps, and masking to 16
        /// bits keeps the hue in 0..1 even when h goes negative.
        /// </summary>
        private static Color ColorFor(GhostRecord r)
        {
            int h = 17;
            string key = string.IsNullOrEmpty(r.GhostId) ? r.Name : r.GhostId;
            for (int i = 0; i < key.Length; i++) h = h * 31 + key[i];
            return Color.HSVToRGB((h & 0xFFFF) / 65535f, 0.85f, 1f);
        }

        private static RigDraw Create(GhostRecord r)
        {
            try
            {
                Material mat = GetMaterial();
                if (mat == null) return null;
                GameObject root = new GameObject("GhostBuster_Rig_" + r.Name);
                // Keeps the lines across scene loads; a failure here is ignored and the object is
                // used anyway.
                try { Object.DontDestroyOnLoad(root); } catch (System.Exception) { }
                RigDraw d = new RigDraw();
                d.Root = root;
                d.Body = MakeLine(root, "body", mat);
                d.Head = MakeLine(root, "head", mat);
                return d;
            }
            catch (System.Exception e) { DebugLog.Error("Rig create", e); return null; }
        }

        private static LineRenderer MakeLine(GameObject root, string name, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // Points are set in world coordinates, so the child transforms' placement has no
            // effect.
            lr.useWorldSpace = true;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 3;
            lr.startWidth = LineWidth;
            lr.endWidth = LineWidth;
            // sharedMaterial keeps every line on the single material instead of giving each
            // renderer its own copy.
            lr.sharedMaterial = mat;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private static void Remove(byte id)
        {
            RigDraw d;
            if (!_draws.TryGetValue(id, out d)) return;
            // The entry is removed before Destroy, so it is gone even if Destroy throws.
            _draws.Remove(id);
            try { if (d.Root != null) Object.Destroy(d.Root); } catch (System.Exception) { }
        }

        private static Material GetMaterial()
        {
            if (_mat != null) return _mat;
            if (_matAttempts >= HeadSegments) return null;
            _matAttempts++;
            try
            {
                // Walls between us and the ghost are exactly why the ghost is
                // there, so the lines can draw on top of everything.
                Shader sh = Settings.RigThroughWalls.Value ? Shader.Find("Hidden/Internal-Colored") : null;
                // True only when the through-walls shader was found; fallback shaders keep their
                // normal depth testing.
                bool colored = sh != null;
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Hidden/Internal-Colored");
                if (sh == null) return null;
                Material m = new Material(sh);
                if (colored)
                {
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

    /// <summary>
    /// Static holders for the mod's preferences; every entry is null until Init has run.
    /// </summary>
    internal static class Settings
    {
        private static MelonPreferences_Category _cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<bool> AlertToast;
        internal static MelonPreferences_Entry<bool> AlertLog;
        internal static MelonPreferences_Entry<bool> Beacons;
        internal static MelonPreferences_Entry<bool> EntityEstimate;
        internal static MelonPreferences_Entry<bool> UnderworldHeuristic;
        internal static MelonPreferences_Entry<float> PoseTolerance;
        internal static MelonPreferences_Entry<float> PoseHoldSeconds;
        internal static MelonPreferences_Entry<float> UnderworldY;
        internal static MelonPreferences_Entry<float> RadarSeconds;
        internal static MelonPreferences_Entry<string> Friends;
        internal static MelonPreferences_Entry<bool> AutoSave;
        internal static MelonPreferences_Entry<bool> KnownAlert;
        internal static MelonPreferences_Entry<bool> RigEnabled;
        internal static MelonPreferences_Entry<bool> RigThroughWalls;
        internal static MelonPreferences_Entry<bool> BeepSound;
        internal static MelonPreferences_Entry<float> BeepVolume;
        internal static MelonPreferences_Entry<bool> JoinSummary;
        internal static MelonPreferences_Entry<bool> RedNameTags;
        internal static MelonPreferences_Entry<bool> DebugLogging;

        internal static void Init()
        {
            _cat = MelonPreferences.CreateCategory("GhostBuster");
            // Arguments are identifier, default value, display name and description.
            Enabled              = _cat.CreateEntry("Enabled", true, "Enabled", "Master switch for invisibility detection.");
            AlertToast           = _cat.CreateEntry("AlertToast", true, "Pop-up alerts", "Show a BoneLib notification when someone goes invisible.");
            AlertLog             = _cat.CreateEntry("AlertLog", true, "Log to file", "Append detections to UserData/GhostBuster/detections.log.");
            Beacons              = _cat.CreateEntry("Beacons", true, "World beacons", "Draw a pillar at the last-seen / estimated position of invisible players.");
            EntityEstimate       = _cat.CreateEntry("EntityEstimate", true, "Estimate from owned props", "Experimental: estimate position from props the invisible player owns.");
            UnderworldHeuristic  = _cat.CreateEntry("UnderworldHeuristic", true, "Generic under-world check", "Also flag players parked far below the map by variants of the known tools.");
            PoseTolerance        = _cat.CreateEntry("PoseTolerance", 1.0f, "Pose tolerance (m)", "How close to (0,-4096,0) counts as the GhostMode/WristHub parking spot.");
            PoseHoldSeconds      = _cat.CreateEntry("PoseHoldSeconds", 0.25f, "Pose hold (s)", "Seconds the parking-spot pose must persist before alerting.");
            UnderworldY          = _cat.CreateEntry("UnderworldY", -1000.0f, "Under-world Y", "Pelvis below this height for 2s counts as hidden (generic check).");
            RadarSeconds         = _cat.CreateEntry("RadarSeconds", 0.0f, "Auto radar (s)", "0 = off. Otherwise ping the direction/distance of all ghosts this often.");
            Friends              = _cat.CreateEntry("Friends", "", "Allowed ghosts", "Comma separated usernames that never trigger alerts or beacons.");
            AutoSave             = _cat.CreateEntry("AutoSave", false, "Auto-save ghosts", "Automatically save every detected invisible player (name + platform ID) to the saved list.");
            KnownAlert           = _cat.CreateEntry("KnownAlert", true, "Known-ghost join alert", "Alert when a saved ghost joins the lobby, even under a new name.");
            RigEnabled           = _cat.CreateEntry("RigEnabled", true, "Rig outline", "Draw a stick-figure outline of invisible players' real pose at their best-known position.");
            BeepSound            = _cat.CreateEntry("BeepSound", true, "Beep sound", "Play a beep when someone goes invisible (two-tone beep for saved ghosts).");
            BeepVolume           = _cat.CreateEntry("BeepVolume", 0.5f, "Beep volume", "0 to 1.");
            JoinSummary          = _cat.CreateEntry("JoinSummary", true, "Join summary", "Pop-up a few seconds after joining a lobby: how many players, how many invisible / saved / invisible before.");
            DebugLogging         = _cat.CreateEntry("DebugLogging", true, "Debug log", "Write detailed events to UserData/GhostBuster/debug.log (errors are always written).");
            RedNameTags          = _cat.CreateEntry("RedNameTags", true, "Red name tags", "Turn the name tag of anyone who has gone invisible before red (on your screen only).");
            RigThroughWalls      = _cat.CreateEntry("RigThroughWalls", true, "Rig through walls", "Draw the rig outline on top of walls. Turn off if the outline doesn't show.");
            // Fills the allowed set from the stored string, so IsFriend is valid right after Init.
            RebuildFriends();
        }

        /// <summary>
        /// One-line dump of every current value plus the allowed-player count.
        /// </summary>
        internal static string Describe()
        {
            return "Enabled=" + Enabled.Value + " AlertToast=" + AlertToast.Value + " AlertLog=" + AlertLog.Value +
                   " Beacons=" + Beacons.Value + " EntityEstimate=" + EntityEstimate.Value +
                   " Underworld=" + UnderworldHeuristic.Value + "@" + UnderworldY.Value +
                   " PoseTol=" + PoseTolerance.Value + " PoseHold=" + PoseHoldSeconds.Value +
                   " Radar=" + RadarSeconds.Value + " AutoSave=" + AutoSave.Value + " KnownAlert=" + KnownAlert.Value +
                   " Rig=" + RigEnabled.Value + "/walls=" + RigThroughWalls.Value +
                   " Beep=" + BeepSound.Value + "@" + BeepVolume.Value + " JoinSummary=" + JoinSummary.Value +
                   " RedNameTags=" + RedNameTags.Value +
                   " DebugLogging=" + DebugLogging.Value + " AllowedPlayers=" + FriendCount;
        }

        /// <summary>Persist current values to the preferences file.</summary>
        internal static void Save()
        {
            // Save failures are swallowed so callers such as SetFriend always carry on.
            try { _cat.SaveToFile(false); } catch (System.Exception) { }
        }

        /// <summary>
        /// Case-insensitive, so "Bob" and "bob" are one entry.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _friends =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private static void RebuildFriends()
        {
            _friends.Clear();
            // A null value counts as empty; blank pieces are dropped, so "a, ,b," gives a and b.
            foreach (string part in (Friends.Value ?? "").Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0) _friends.Add(t);
            }
        }

        internal static bool IsFriend(string name)
        {
            // Null or empty names are never allowed.
            return !string.IsNullOrEmpty(name) && _friends.Contains(name);
        }

        internal static void SetFriend(string name, bool allowed)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Commas are stripped so a name cannot split into two entries on reload: "a,b" becomes
            // "ab".
            name = name.Replace(",", "");   // the list is comma separated
            if (allowed) _friends.Add(name); else _friends.Remove(name);
            // The stored string is rebuilt from the set, so it holds no duplicates; then it is
            // saved and GhostState re-evaluates each record's friend flag.
            Friends.Value = string.Join(",", _friends);
            Save();
            GhostState.RefreshFriendFlags();
        }

        internal static void ClearFriends()
        {
            _friends.Clear();
            Friends.Value = "";
            Save();
            GhostState.RefreshFriendFlags();
        }

        internal static int FriendCount { get { return _friends.Count; } }
    }
    /// <summary>
    /// Simple beep through a local audio source with clips generated in code.
    /// Two tones for saved ghosts so they are recognisable by ear.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>
        /// Sample rate for the generated mono clips.
        /// </summary>
        private const int Rate = 44100;

        private static AudioSource _src;
        private static AudioClip _normal;
        private static AudioClip _known;

        internal static void Beep(bool known)
        {
            // Beep honours the BeepSound switch; Play skips it but still applies the volume.
            if (!Settings.BeepSound.Value) return;
            Play(known);
        }

        internal static void Play(bool known)
        {
            try
            {
                if (!Ensure()) return;
                // Volume is clamped to 0..1 whatever the stored value.
                _src.PlayOneShot(known ? _known : _normal, Mathf.Clamp01(Settings.BeepVolume.Value));
            }
            catch (System.Exception e) { DebugLog.Error("Beep", e); }
        }

        private static bool Ensure()
        {
            // Created once and kept across scenes; spatialBlend 0 makes it play as 2D sound,
            // independent of position.
            if (_src == null)
            {
                GameObject go = new GameObject("GhostBuster_Audio");
                try { Object.DontDestroyOnLoad(go); } catch (System.Exception) { }
                _src = go.AddComponent<AudioSource>();
                _src.spatialBlend = 0f;
                _src.playOnAwake = false;
                _src.loop = false;
            }
            // Normal beep is one 880 Hz tone of 0.18 s; the known-ghost beep is 660 Hz then 990
            // Hz, 0.12 s each.
            if (_normal == null) _normal = Make("GhostBuster_beep", new[] { 880f }, 0.18f);
            if (_known == null) _known = Make("GhostBuster_beep2", new[] { 660f, 990f }, 0.12f);
            return _src != null && _normal != null && _known != null;
        }

        private static AudioClip Make(string name, float[] freqs, float toneSeconds)
        {
            const float gap = 0.05f;
            // For the two-tone clip, toneN = 0.12*44100 = 5292 and gapN = 2205, so n = 2*5292 +
            // 2205 = 12789 samples.
            int toneN = (int)(toneSeconds * Rate);
            int gapN = (int)(gap * Rate);
            int n = freqs.Length * toneN + (freqs.Length - 1) * gapN;
            float[] s = new float[n];
            int o = 0;
            for (int f = 0; f < freqs.Length; f++)
            {
                for (int i = 0; i < toneN; i++)
                {
                    float t = i / (float)Rate;
                    // 10 ms linear fade-in and 40 ms fade-out ending at the tone's end; Max below
                    // clamps any negative release to zero.
                    float attack = Mathf.Min(1f, t / 0.010f);
                    float release = Mathf.Min(1f, (toneSeconds - t) / 0.040f);
                    // Peak amplitude 0.6 leaves headroom below full scale.
                    s[o++] = Mathf.Sin(2f * Mathf.PI * freqs[f] * t) * 0.6f * attack * Mathf.Max(0f, release);
                }
                // Skipping gapN samples leaves zeros in the array, which play as silence between
                // tones.
                if (f < freqs.Length - 1) o += gapN;
            }
            // One channel, not streamed, so the whole buffer is set at once by SetData.
            AudioClip clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
    internal enum HistoryState
    {
        Invisible,
        Visible,
        Left
    }
}
