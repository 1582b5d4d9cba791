/*
 * Decides, scan by scan, which remote players have gone hidden. Scan reads every NetworkPlayer and
 * creates or updates a GhostRecord in GhostState.Records, keyed by SmallID. Once the player's
 * platform ID can be read, the temporary ghost ID is replaced by one from GhostBook. Three signals
 * feed the decision: a position near the parking spot, a position below the underworld Y, and the
 * WristHub metadata flag. Each signal must hold for a set time before the vanished event is
 * raised, and must be absent for a grace period before reappeared is raised. Reflection lookups
 * run once, and members that are not found stay null so their reads are skipped. CollectPositions
 * hands its results to Scan through the static _net, _phys and _hasPhys fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using UnityEngine;

namespace GhostBuster;

internal static class GhostDetector
{
    /// <summary>
    /// A position within the pose tolerance of this point on every axis counts as a pose spoof.
    /// </summary>
    private static readonly Vector3 ParkingSpot = new(0f, -4096f, 0f);
    private const string WristHubKey = "WristHub.Invisibility";
    private const float ReleaseGrace = 1.0f;      // settled time before "reappeared"
    private const float HeuristicHold = 2.0f;     // underworld heuristic needs a longer sustain

    private static readonly List<NetworkPlayer> _players = new(32);
    private static readonly HashSet<byte> _seen = new();
    private static readonly List<byte> _gone = new();
    /// <summary>
    /// At most the first two slots are written. When a physics root exists it is counted as index
    /// n-1, but its value is kept in _phys instead.
    /// </summary>
    private static readonly Vector3[] _net = new Vector3[3];
    private static Vector3 _phys;
    private static bool _hasPhys;

    private static bool _bound;
    private static PropertyInfo _hasReceivedPose;
    private static PropertyInfo _receivedPelvis;
    private static PropertyInfo _platformProp;
    private static FieldInfo _platformField;            // fallback when the property is not found
    /// <summary>
    /// Lets Scan detect the change from being outside a server to being inside one.
    /// </summary>
    private static bool _wasInServer;

    private static void Bind()
    {
        if (_bound) return;
        _bound = true;

        try
        {
            Type npT = typeof(NetworkPlayer);
            BindingFlags pub = BindingFlags.Public | BindingFlags.Instance;
            _hasReceivedPose = npT.GetProperty("HasReceivedPose", pub);
            // A property that is missing or not a bool falls back to ReceivedPose, and that one is
            // also kept only if it is a bool.
            if (_hasReceivedPose == null || _hasReceivedPose.PropertyType != typeof(bool))
            {
                PropertyInfo alt = npT.GetProperty("ReceivedPose", pub);
                _hasReceivedPose = alt != null && alt.PropertyType == typeof(bool) ? alt : null;
            }
            PropertyInfo pp = npT.GetProperty("ReceivedPelvisPose", pub);
            _receivedPelvis = pp != null && pp.PropertyType == typeof(BodyPose) ? pp : null;

            _platformProp = typeof(PlayerID).GetProperty(
                "PlatformID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // When the property cannot be found, the named backing field is tried instead.
            if (_platformProp == null)
                _platformField = typeof(PlayerID).GetField(
                    "<PlatformID>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        catch (Exception e)
        {
            _hasReceivedPose = null;
            _receivedPelvis = null;
            _platformProp = null;
            _platformField = null;
            DebugLog.Error("GhostDetector.Bind", e);
        }
    }

    internal static string BindReport()
    {
        Bind();
        // The member type selects the label: ulong and string each get a variant suffix, and any
        // other type gets none.
        Type t = _platformProp != null ? _platformProp.PropertyType
               : _platformField != null ? _platformField.FieldType : null;
        string variant = t == typeof(ulong) ? " -> Steam/PCVR LabFusion"
                       : t == typeof(string) ? " -> Epic/EOS LabFusion" : "";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine("  PlayerID.PlatformID: " + (t == null ? "NOT FOUND (ghost IDs and saving will not work)" : t.Name + variant));
        sb.AppendLine("  received-pose flag: " + (_hasReceivedPose != null ? _hasReceivedPose.Name : "not found (fine)"));
        sb.AppendLine("  ReceivedPelvisPose: " + (_receivedPelvis != null ? "found" : "not found (fine on the Steam build)"));
        return sb.ToString();
    }

    private static string ReadPlatformId(PlayerID pid)
    {
        try
        {
            object raw;
            if (_platformProp != null) raw = _platformProp.GetValue(pid, null);
            else if (_platformField != null) raw = _platformField.GetValue(pid);
            else return null;
            string s = raw == null ? null : raw.ToString();
            // A blank value or "0" is treated as not yet known, so Scan keeps retrying on later
            // calls.
            if (string.IsNullOrWhiteSpace(s) || s == "0") return null;
            return s.Trim();
        }
        catch (Exception e) { DebugLog.Error("ReadPlatformId", e); return null; }
    }

    internal static void Scan(float now)
    {
        Bind();
        bool inServer = NetworkInfo.HasServer;
        GhostState.InServer = inServer;
        // LobbyIndex rises only on entry into a server. It is part of the temporary IDs, so the
        // same SmallID in a later lobby gets a different ghost ID.
        if (inServer && !_wasInServer) GhostState.LobbyIndex++;
        _wasInServer = inServer;

        // Outside a server, every record is dropped except test records that have not expired. The
        // keys are collected first because removing entries while enumerating Records would throw.
        if (!inServer)
        {
            List<byte> drop = new();
            foreach (KeyValuePair<byte, GhostRecord> kv in GhostState.Records)
                if (!kv.Value.IsTest || now >= kv.Value.TestExpiresAt) drop.Add(kv.Key);
            foreach (byte b in drop) GhostState.RemoveRecord(b);
            GhostState.Scanned = 0;
            return;
        }

        // read the entries out of the network
        _players.Clear();
        foreach (NetworkPlayer np in NetworkPlayer.Players)
            if (np != null) _players.Add(np);

        _seen.Clear();
        int count = 0;
        // The tolerance is floored at 0.05 and the hold time at 0, so settings of zero or below
        // cannot disable matching or produce a negative wait.
        float tol = Mathf.Max(0.05f, Settings.PoseTolerance.Value);
        bool heur = Settings.UnderworldHeuristic.Value;
        float underY = Settings.UnderworldY.Value;
        float hold = Mathf.Max(0f, Settings.PoseHoldSeconds.Value);

        for (int i = 0; i < _players.Count; i++)
        {
            NetworkPlayer np = _players[i];
            PlayerID pid = np.PlayerID;
            // The local player and invalid IDs are skipped and are not included in count.
            if (pid == null || pid.IsMe || !pid.IsValid) continue;
            byte id = pid.SmallID;
            _seen.Add(id);
            count++;

            if (!GhostState.Records.TryGetValue(id, out GhostRecord rec))
            {
                rec = new GhostRecord { Id = id, Lobby = GhostState.LobbyIndex, FirstSeenAt = now };
                // temporary ghost ID = lobby + SmallID; upgraded to the stable platform ID below
                rec.GhostId = "GB-T" + rec.Lobby + "-" + id;
                GhostState.Records[id] = rec;
            }

            string nm = SafeName(np, id);
            // A name change re-checks the friend list and marks the state dirty. For an already
            // known ghost, the new name is also stamped into GhostBook.
            if (nm != rec.Name)
            {
                rec.Name = nm;
                rec.Friend = Settings.IsFriend(nm);
                GhostState.Dirty = true;
                if (rec.Known) GhostBook.Touch(rec.PlatformId, nm);
            }

            // identity - once, as soon as the platform ID arrives. This tells us whether
            // a past cloaker is already on the list before they cloak again.
            if (rec.PlatformId == null)
            {
                string pidv = ReadPlatformId(pid);
                if (pidv != null)
                {
                    rec.PlatformId = pidv;
                    rec.GhostId = GhostBook.MakeId(pidv);
                    DebugLog.Info("PLAYER '" + nm + "' (id " + id + ") platform ID " + pidv + " -> " + rec.GhostId);
                    if (GhostBook.TryGet(pidv, out SavedGhost saved))
                    {
                        rec.Known = true;
                        bool newAlias = !saved.Names.Contains(nm);
                        GhostBook.Touch(pidv, nm);   // last-seen stamp (and alias)
                        if (!rec.KnownAnnounced)
                        {
                            rec.KnownAnnounced = true;   // once per join, not every time they reappear
                            GhostState.RaiseKnownJoined(rec, saved, newAlias);
                        }
                    }
                    GhostHistory.OnSeen(rec);
                    GhostState.Dirty = true;
                }
            }
            // This is measured from FirstSeenAt and is guarded by PlatformWarned, so the warning
            // is written at most once per record.
            if (rec.PlatformId == null && !rec.PlatformWarned && now - rec.FirstSeenAt > 5f)
            {
                rec.PlatformWarned = true;   // once per join, not once per scan
                DebugLog.Warn("Could not read the platform ID of '" + nm + "' (id " + id + ") after 5 seconds - ghost IDs and saving will not work for this player.");
            }

            // signals
            ReadWristHubTag(pid, out bool vanishTag, out bool voiceTag);

            bool poseSpoof = false, underworld = false;
            bool hasReal = false, hasLeak = false;
            Vector3 realPos = Vector3.zero, leakPos = Vector3.zero;
            // Positions are classified in order: the parking spot wins first, then the underworld
            // check (only when the heuristic is on), then the physics root as a leak, and
            // otherwise a network pose as the real position. Only the first real and first leak
            // positions are kept, so ReceivedPelvisPose is preferred over the rig pelvis. With n=3
            // and a physics root, j=0 and j=1 read _net and j=2 reads _phys.
            int n = CollectPositions(np);
            for (int j = 0; j < n; j++)
            {
                bool phys = j == n - 1 && _hasPhys;
                Vector3 p = phys ? _phys : _net[j];
                if (!IsFinite(p)) continue;

                if (Near(p, ParkingSpot, tol)) poseSpoof = true;
                else if (heur && p.y < underY) underworld = true;
                else if (phys)
                {
                    if (!hasLeak) { hasLeak = true; leakPos = p; }
                }
                else if (!hasReal) { hasReal = true; realPos = p; }
            }

            // SignalSince marks the first scan of an unbroken run of signals and resets to -1 on
            // any scan without one. LastSignalAt keeps the most recent signal time for the release
            // grace period.
            bool receiving = poseSpoof || underworld || vanishTag;
            if (receiving)
            {
                if (rec.SignalSince < 0) rec.SignalSince = now;
                rec.LastSignalAt = now;
            }
            else rec.SignalSince = -1f;

            rec.PoseSpoof = poseSpoof;
            // Underworld is reported only when no pose spoof was seen in the same scan.
            rec.Underworld = underworld && !poseSpoof;
            rec.MetaInvisible = vanishTag;
            rec.MetaVoice = voiceTag;

            // last visible place - only while NOT receiving a signal
            if (!receiving)
            {
                // The last seen position is updated only while no signal is present, preferring
                // the real position over the leak. While the player is not hidden, any old
                // estimate is cleared.
                if (hasReal || hasLeak)
                {
                    rec.LastSeen = hasReal ? realPos : leakPos;
                    rec.LastSeenAt = now;
                    rec.HasLastSeen = true;
                    rec.LastSeenIsLeak = false;
                    if (!rec.Hidden) { rec.HasEstimate = false; rec.OwnedCount = 0; }
                }
            }
            else if (vanishTag && hasReal)
            {
                rec.LastSeen = realPos;
                rec.LastSeenAt = now;
                rec.HasLastSeen = true;
                rec.LastSeenIsLeak = true;
            }

            // The tag hides the player immediately. A pose spoof waits for PoseHoldSeconds, and
            // the underworld heuristic waits 2 s. For example, a spoof first seen at t=10 with a
            // hold of 0.5 marks the player hidden on the first scan at t>=10.5.
            float holdNeeded = vanishTag ? 0f : poseSpoof ? hold : HeuristicHold;
            if (receiving && now - rec.SignalSince >= holdNeeded && !rec.Hidden)
            {
                rec.Hidden = true;
                rec.HiddenSince = now;
                GhostState.RaiseVanished(rec);
            }
            else if (!receiving && rec.Hidden && now - rec.LastSignalAt > ReleaseGrace)
            {
                rec.Hidden = false;
                GhostState.RaiseReappeared(rec);
            }
        }

        // entries gone for good
        _gone.Clear();
        // Records not seen in this scan are removed, except unexpired test records. Keys are
        // gathered into _gone first so Records is not changed during enumeration.
        foreach (KeyValuePair<byte, GhostRecord> kv in GhostState.Records)
        {
            GhostRecord r = kv.Value;
            if (_seen.Contains(kv.Key)) continue;
            if (r.IsTest && now < r.TestExpiresAt) continue;
            _gone.Add(kv.Key);
        }
        for (int i = 0; i < _gone.Count; i++) GhostState.RemoveRecord(_gone[i]);

        GhostState.Scanned = count;
    }

    // Position sources, best first: ReceivedPelvisPose, Rig.pelvis, then the physics root.
    private static int CollectPositions(NetworkPlayer np)
    {
        int n = 0;
        // _hasPhys is reset on every call so a stale physics root from the previous player is not
        // reused.
        _hasPhys = false;
        try
        {
            if (!np.HasRig) return 0;

            // a rig the game has never received a pose for: nothing to read
            if (_hasReceivedPose != null)
            {
                object hv = _hasReceivedPose.GetValue(np, null);
                // Only an actual false stops the read. A non-bool value or an unbound flag lets
                // collection proceed.
                if (hv is bool && !(bool)hv) return 0;
            }

            if (_receivedPelvis != null)
            {
                BodyPose bp = _receivedPelvis.GetValue(np, null) as BodyPose;
                if (bp != null) _net[n++] = bp.Position;
            }

            RigPose rp = np.RigPose;
            if (rp != null && rp.PelvisPose != null)
                _net[n++] = rp.PelvisPose.Position;

            RigSkeleton sk = np.RigSkeleton;
            if (sk != null)
            {
                Rigidbody body = sk.PhysicsPelvis;
                if (body != null)
                {
                    _phys = body.position;
                    _hasPhys = true;
                    // n is incremented without writing _net, so the caller reads the last index
                    // from _phys. If an exception is thrown, the positions gathered before it are
                    // still returned.
                    n++;
                }
            }
        }
        catch (Exception e) { DebugLog.Error("CollectPositions", e); }
        return n;
    }

    // WristHub invisibility tag: "v1:<flags>" or "v2:<flags>:<id>", bit 0 = invisible, bit 1 = voice-mod only.
    private static void ReadWristHubTag(PlayerID pid, out bool invisible, out bool voice)
    {
        invisible = false;
        voice = false;
        try
        {
            PlayerMetadata pm = pid.Metadata;
            if (pm == null) return;
            NetworkMetadata nm = pm.Metadata;
            if (nm == null) return;
            if (!nm.TryGetMetadata(WristHubKey, out string v)) return;
            // At least four characters are needed: the three-character prefix plus one flag
            // character.
            if (string.IsNullOrWhiteSpace(v) || v.Length < 4) return;
            if (!v.StartsWith("v1:", StringComparison.Ordinal) && !v.StartsWith("v2:", StringComparison.Ordinal)) return;
            string body = v.Substring(3);
            int colon = body.IndexOf(':');                      // v2 = "<flags>:<id>"
            // For v2, only the text before the second colon is parsed and the id is ignored. For
            // example, "v2:3:abc" gives flags 3, which sets both invisible and voice.
            if (!byte.TryParse(colon >= 0 ? body.Substring(0, colon) : body, out byte f)) return;
            // Any value outside 0 to 3 is rejected, so "v1:4" sets neither flag. In Scan, the
            // voice bit alone does not count as a signal.
            if ((f & ~3) != 0) return;                          // unknown bit: not a v1/v2 signal
            invisible = (f & 1) != 0;
            voice = (f & 2) != 0;
        }
        catch (Exception e) { DebugLog.Error("ReadWristHubTag", e); }
    }

    private static string SafeName(NetworkPlayer np, byte id)
    {
        string s = null;
        try { s = np.Username; } catch { }
        if (string.IsNullOrWhiteSpace(s)) s = "Player#" + id;
        // A missing or blank name becomes "Player#<id>". Angle brackets are removed before the
        // name is compared with the stored one and the friend list.
        return s.Replace("<", "").Replace(">", "").Trim();
    }

    private static bool Near(Vector3 a, Vector3 b, float tol)
    {
        // This is a per-axis box test, not a distance test. With tol 0.05, the point (0.04,
        // -4096.04, 0) counts as near the parking spot.
        return Mathf.Abs(a.x - b.x) <= tol && Mathf.Abs(a.y - b.y) <= tol && Mathf.Abs(a.z - b.z) <= tol;
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
