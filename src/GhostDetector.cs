/*
 * Each scan walks the server's remote players and gathers every body position LabFusion holds for
 * each one. It then decides whether the body is parked at the hidden spot, out of bounds, or
 * marked invisible by a WristHub metadata tag. Per-player state lives in GhostState.Records keyed
 * by small ID: ScanPlayer creates or resets a record, refreshes its name and platform ID, checks
 * impersonation, and drives Hidden with a start delay and a release grace. CollectPositions fills
 * shared static buffers that ScanPlayer reads at once, so scans must not overlap. After the loop,
 * unseen records are dropped and players with no body at all are tracked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BoneLib;

using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Metadata;

using UnityEngine;

namespace GhostBuster;

// main scanner
// Every scan, for every player currently in the server, each known body position
// source is compared against the parking spot (0, -4096, 0):
//   1) ReceivedPelvisPose.Position
//   2) RigPose.PelvisPose.Position
//   3) the main pelvis Rigidbody's real physical position
// and each is compared against the map: far below it, far above it, or far
// from your own head. A WristHub invisibility tag in the player's Metadata is
// read as well.
internal static class GhostDetector
{
    // WristHub writes a flags byte into Metadata key "WristHub.Invisibility",
    // as "v1:<flags>" or "v2:<flags>:...":
    //   bit0=1 invisible, bit1=1 voice, all other bits must be 0.
    // Read-only - nothing is written to that key.
    private const string WristHubKey = "WristHub.Invisibility";

    /// <summary>
    /// Compared against now minus LastSignalAt. A Hidden player stays Hidden until more than one
    /// second has passed since the last flagged scan, so one clean scan between flagged ones raises
    /// no reappear event.
    /// </summary>
    private const float ReleaseGrace     = 1.0f;  // no signal for this long -> reappeared
    /// <summary>
    /// This is the start delay only for below-the-map signals. A parked pose uses the
    /// PoseHoldSeconds setting instead, and a WristHub tag turns Hidden on with no delay.
    /// </summary>
    private const float HeuristicHold    = 3.0f;  // must be sustained for 3s before it becomes 'Hidden'
    /// <summary>
    /// Checked twice: against SceneChangedAt for the whole scan, and against each record's
    /// FirstSeenAt. A freshly loaded level or a freshly joined player therefore cannot trigger
    /// below-the-map reports.
    /// </summary>
    private const float HeuristicWarmup  = 8.0f;  // no below-the-map check for 8s after a scene change
                                                  // or after joining
    private const float BodylessSeconds  = 30f;   // in a server but with NO body for this long

    /// <summary>
    /// Near compares each axis within the pose tolerance. For example, (0.02, -4096.03, 0) with
    /// tolerance 0.05 counts as parked.
    /// </summary>
    private static readonly Vector3 ParkingSpot = new Vector3(0f, -4096f, 0f);

    // --- members inside LabFusion, read by reflection ---
    private static PropertyInfo _hasReceivedPose; // NetworkPlayer.HasReceivedPose (bool)
    /// <summary>
    /// Either may stay null when the member is absent or has another type; CollectPositions then
    /// skips that source instead of failing.
    /// </summary>
    private static PropertyInfo _receivedPelvis;  // NetworkPlayer.ReceivedPelvisPose (BodyPose)
    // PlayerID's platform ID is not public: it is read through the property, or
    // through its backing field when the property cannot be found.
    private static PropertyInfo _platformProp;
    /// <summary>
    /// Only looked up when no PlatformID property exists; ReadPlatformId uses whichever of the two
    /// is non-null.
    /// </summary>
    private static FieldInfo _platformField;

    /// <summary>
    /// Set before the lookups run, so a Bind that fails is attempted only once per session.
    /// </summary>
    private static bool _bound;
    /// <summary>
    /// Holds the previous scan's HasServer, so LobbyIndex is bumped only on the scan that enters a
    /// server.
    /// </summary>
    private static bool _wasInServer;
    /// <summary>
    /// Written by CollectPositions and read by ScanPlayer straight afterwards; they describe only
    /// the player currently being scanned.
    /// </summary>
    private static bool _hasPhys;
    private static Vector3 _phys;
    /// <summary>
    /// Reused buffers, cleared at the start of each use. _seen holds the small IDs scanned in this
    /// pass, and _rigged those of them with a rig, which CheckBodyless reads.
    /// </summary>
    private static readonly List<NetworkPlayer> _players = new List<NetworkPlayer>(32);
    private static readonly HashSet<byte> _seen = new HashSet<byte>();
    private static readonly HashSet<byte> _rigged = new HashSet<byte>();
    private static readonly List<byte> _gone = new List<byte>();
    /// <summary>
    /// CollectPositions writes at most two network positions here. Its count can reach three
    /// because the physical pelvis is counted, but that value is stored in _phys.
    /// </summary>
    private static readonly Vector3[] _net = new Vector3[3];

    /// <summary>
    /// Looks up the LabFusion members once. HasReceivedPose falls back to a bool property named
    /// ReceivedPose, and a member found with an unexpected type is treated as absent.
    /// </summary>
    private static void Bind()
    {
        if (_bound) return;
        _bound = true;
        try
        {
            var t = typeof(NetworkPlayer);
            var f = BindingFlags.Instance | BindingFlags.Public;
            _hasReceivedPose = t.GetProperty("HasReceivedPose", f);
            if (_hasReceivedPose == null || _hasReceivedPose.PropertyType != typeof(bool))
            {
                var alt = t.GetProperty("ReceivedPose", f);
                _hasReceivedPose = (alt != null && alt.PropertyType == typeof(bool)) ? alt : null;
            }

            var pelvis = t.GetProperty("ReceivedPelvisPose", f);
            _receivedPelvis = (pelvis != null && pelvis.PropertyType == typeof(BodyPose)) ? pelvis : null;

            // public or not
            var pidType = typeof(PlayerID);
            // When no property is found, the auto-property's backing field is tried instead.
            _platformProp = pidType.GetProperty("PlatformID", f | BindingFlags.NonPublic);
            if (_platformProp == null)
                _platformField = pidType.GetField(
                    "<PlatformID>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        catch (Exception e)
        {
            // Any failure clears all four members, so no partly bound state is ever used.
            _hasReceivedPose = null;
            _receivedPelvis = null;
            _platformProp = null;
            _platformField = null;
            DebugLog.Error("GhostDetector.Bind", e);
        }
    }

    // printed by 'gbdiag' so a mod author can debug their setup remotely
    internal static string BindReport()
    {
        Bind();
        // The platform ID's type sets the label: ulong and string are recognised, and any other
        // type prints its name with no label.
        var t = _platformProp != null ? _platformProp.PropertyType
          : _platformField != null ? _platformField.FieldType : null;
        var kind = t == typeof(ulong) ? " -> Steam/PCVR LabFusion" : t == typeof(string) ? " -> Epic/EOS LabFusion" : "";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("  PlayerID.PlatformID: " + (t == null
            ? "NOT FOUND (ghost IDs and saving will not work)" : t.Name + kind));
        sb.AppendLine("  received-pose flag: " + (_hasReceivedPose != null
            ? _hasReceivedPose.Name : "not found (fine)"));
        sb.AppendLine("  ReceivedPelvisPose: " + (_receivedPelvis != null
            ? "found" : "not found (fine on the Steam build)"));
        return sb.ToString();
    }

    // read PlayerID.PlatformID as a single string without ever throwing. returns
    // null until the platform ID has actually arrived (invalid / zeroed yet).
    private static string ReadPlatformId(PlayerID pid)
    {
        try
        {
            object v;
            if (_platformProp != null)
                v = _platformProp.GetValue(pid, null);
            else if (_platformField != null)
                v = _platformField.GetValue(pid);
            else
                return null;

            // Any value type is reduced to its string. Blank or "0" means the ID has not arrived
            // yet, so a zeroed numeric ID returns null.
            var s = v == null ? null : v.ToString();
            if (string.IsNullOrWhiteSpace(s) || s == "0") return null;
            return s.Trim();
        }
        catch (Exception e)
        {
            DebugLog.Error("ReadPlatformId", e);
            return null;
        }
    }

    // entry point -------------------------------------------------------------
    internal static void Scan(float now)
    {
        // Bind must run before anything reads the reflected members; it returns at once after the
        // first call.
        Bind();
        var inServer = NetworkInfo.HasServer;
        GhostState.InServer = inServer;

        // Records created in different sessions get different lobby numbers, which keeps their
        // temporary GhostIds apart.
        if (inServer && !_wasInServer) GhostState.LobbyIndex++;
        _wasInServer = inServer;

        // Outside a server every record is removed, except test records whose TestExpiresAt still
        // lies in the future.
        if (!inServer)
        {
            var drop = new List<byte>();
            foreach (var kv in GhostState.Records)
                if (!kv.Value.IsTest || !(now < kv.Value.TestExpiresAt)) drop.Add(kv.Key);
            foreach (var id in drop) GhostState.RemoveRecord(id);
            GhostState.Scanned = 0;
            return;
        }

        _players.Clear();
        foreach (var p in NetworkPlayer.Players)
            if (p != null) _players.Add(p);

        _seen.Clear();
        _rigged.Clear();
        int scanned = 0;

        // Tolerance is floored at 0.05 and the hold at 0, so a zero or negative setting can
        // neither stop parked-spot matching nor give a negative hold.
        float tol = Mathf.Max(0.05f, Settings.PoseTolerance.Value);
        bool useDeep = Settings.UnderworldHeuristic.Value;
        float deepY = Settings.UnderworldY.Value;
        float hold = Mathf.Max(0f, Settings.PoseHoldSeconds.Value);

        // The local head is used only when it is finite and within 1000 of zero vertically.
        // Otherwise haveMe stays false and OutOfBounds skips its distance test.
        Vector3 me = Vector3.zero;
        bool haveMe = false;
        try
        {
            var head = Player.Head;
            if (head != null)
            {
                me = head.position;
                haveMe = IsFinite(me) && Mathf.Abs(me.y) < 1000f;
            }
        }
        catch (Exception) { }

        float far = Settings.FarMeters.Value;
        float skyY = Settings.SkyY.Value;
        // warm stays false for the first eight seconds after a scene change, which switches off
        // below-the-map checks for every player.
        bool warm = (now - GhostState.SceneChangedAt) > HeuristicWarmup;

        // A per-player exception is logged and the loop continues. Exceptions that IsApiMismatch
        // matches are not caught here, so they leave Scan.
        for (int i = 0; i < _players.Count; i++)
            try { if (ScanPlayer(_players[i], now, tol, useDeep, deepY, hold, haveMe, me, far, skyY, warm)) scanned++; }
            catch (Exception e) when (!IsApiMismatch(e)) { DebugLog.Error("ScanPlayer", e); }

        // drop records that are no longer present at all
        _gone.Clear();
        // Removal is collected into _gone first because the dictionary cannot change while it is
        // being enumerated. Unexpired test records survive even when unseen.
        foreach (var kv in GhostState.Records)
        {
            var r = kv.Value;
            if (!_seen.Contains(kv.Key))
                if (!r.IsTest || !(now < r.TestExpiresAt)) _gone.Add(kv.Key);
        }
        for (int i = 0; i < _gone.Count; i++) GhostState.RemoveRecord(_gone[i]);

        // Must follow the player loop, because it treats every small ID missing from this scan's
        // _rigged as having no body.
        try { CheckBodyless(now); }
        catch (Exception e) when (!IsApiMismatch(e)) { DebugLog.Error("CheckBodyless", e); }

        // Counts only players for whom ScanPlayer returned true, meaning valid, non-local IDs
        // whose scan did not throw.
        GhostState.Scanned = scanned;
    }

    // a LabFusion/Marrow version mismatch surfaces as these - they are not logged
    // per player
    private static bool IsApiMismatch(Exception e)
    {
        return e is TypeLoadException || e is MissingMethodException
            || e is MissingFieldException || e is System.IO.FileNotFoundException
            || e is TypeInitializationException;
    }

    // classify a map-coordinate position. null = plausibly playable
    private static string OutOfBounds(Vector3 p, bool haveMe, Vector3 me, float deepY, float skyY, float far)
    {
        // The checks run in order and the first hit wins. Distance is compared squared to avoid a
        // square root: far 500 flags a squared distance above 250000, and far 0 or a missing head
        // disables the test.
        if (p.y < deepY) return "far below the map";
        if (p.y > skyY) return "far above the map";
        if (haveMe && far > 0f)
        {
            float d = (p - me).sqrMagnitude;
            if (d > far * far) return "unreachably far from you";
        }
        return null;
    }

    // Flag a player whose name is one of the user's allowed players being used on a
    // DIFFERENT Steam/Epic ID - the "pretend to be my friend" trick. Checks both the
    // allow-list (core feature) and every saved ghost (the clone-by-name detector).
    // Only ever states a conclusion: the name matches AND the account ID does not.
    private static void CheckImpersonation(GhostRecord rec)
    {
        // A platform ID is needed to compare accounts. ImpersonationFor equal to the current name
        // means this name was already reported, so each name alerts at most once per record, while
        // a rename can alert again.
        if (rec.PlatformId == null || rec.ImpersonationFor == rec.Name) return;

        // 1) your own allow-list - works from the very first sighting
        string target;
        if (Settings.ImpersonatesFriend(rec.Name, rec.PlatformId, out target))
        {
            rec.ImpersonationFor = rec.Name;
            Alerts.Impersonation(rec, "your allowed player '" + target + "'");
            return;
        }

        // 2) saved ghosts: the same name on an ID that was never it
        if (rec.Name.Length >= 4 && !rec.Name.StartsWith("Player#", StringComparison.Ordinal))
        {
            var other = GhostBook.FindByNameOtherAccount(rec.Name, rec.PlatformId);
            if (other != null)
            {
                rec.ImpersonationFor = rec.Name;
                Alerts.Impersonation(rec, "saved ghost " + other.Id);
            }
        }
    }

    // Returns false when the player is not usable (local, or no valid ID).
    private static bool ScanPlayer(NetworkPlayer np, float now, float tol, bool useDeep, float deepY, float hold, bool haveMe, Vector3 me, float far, float skyY, bool warm)
    {
        // local player is never flagged, this would be pure false positive
        var pid = np.PlayerID;
        // The local player and invalid IDs return before _seen is touched, so they are not counted
        // and any record they had is dropped.
        if (pid == null || pid.IsMe || !pid.IsValid) return false;

        byte id = pid.SmallID;
        // Marked as seen before any other step, so an exception later in this method does not
        // cause the record to be removed as gone.
        _seen.Add(id);
        if (np.HasRig) _rigged.Add(id);

        // 1) read the platform ID, without ever throwing. A small ID that now
        // belongs to a different platform ID starts a fresh record.
        string plat = ReadPlatformId(pid);

        GhostRecord rec;
        if (GhostState.Records.TryGetValue(id, out rec))
        {
            // The record is reset only when both IDs are known and differ. A missing platform ID
            // on either side keeps the old record.
            if (rec.PlatformId != null && plat != null && rec.PlatformId != plat)
            {
                DebugLog.Info("SMALL ID REUSED: id " + id + " was platform " + rec.PlatformId
                    + ", is now " + plat + " - starting a fresh record");
                GhostState.RemoveRecord(id);
                rec = null;
            }
        }

        if (rec == null)
        {
            // The temporary GhostId joins the lobby index and small ID; for example, lobby 3 and
            // id 7 give GB-T3-7. GhostBook.MakeId replaces it once the platform ID is read.
            rec = new GhostRecord { Id = id, Lobby = GhostState.LobbyIndex, FirstSeenAt = now };
            rec.GhostId = "GB-T" + rec.Lobby + "-" + id;
            GhostState.Records[id] = rec;
        }

        // 2) name - re-cleaned every scan, so a name that becomes usable later is
        // picked up
        string name = SafeName(np, id);
        // Friend status, the saved-name touch, the history's names and impersonation are
        // re-evaluated only when the cleaned name changes.
        if (name != rec.Name)
        {
            rec.Name = name;
            rec.Friend = Settings.IsFriend(name, rec.PlatformId);
            GhostState.Dirty = true;
            if (rec.Known) GhostBook.Touch(rec.PlatformId, name);
            GhostHistory.OnSeen(rec);
            CheckImpersonation(rec);
        }

        // Runs once per record, on the first scan where the platform ID can be read. The
        // saved-ghost lookup and the known-join event happen only here.
        if (rec.PlatformId == null && plat != null)
        {
            rec.PlatformId = plat;
            rec.GhostId = GhostBook.MakeId(plat);
            rec.Friend = Settings.IsFriend(rec.Name, plat);
            DebugLog.Info("PLAYER '" + name + "' (id " + id + ") platform ID "
                + plat + " -> " + rec.GhostId);
            SavedGhost known;
            if (GhostBook.TryGet(plat, out known))
            {
                rec.Known = true;
                // Computed before Touch is called, so it tells whether the current name was
                // already among the saved account's names.
                bool changedName = !known.Names.Contains(name);
                GhostBook.Touch(plat, name);
                // KnownAnnounced keeps the known-join event to one per record.
                if (!rec.KnownAnnounced)
                {
                    rec.KnownAnnounced = true;
                    GhostState.RaiseKnownJoined(rec, known, changedName);
                }
            }
            GhostHistory.OnSeen(rec);
            CheckImpersonation(rec);
            GhostState.Dirty = true;
        }
        // Warns once per record when the platform ID is still unreadable more than five seconds
        // after first sight.
        if (rec.PlatformId == null && !rec.PlatformWarned && (now - rec.FirstSeenAt) > 5f)
        {
            rec.PlatformWarned = true;
            DebugLog.Warn("Could not read the platform ID of '" + name + "' (id " + id
                + ") after 5 seconds - ghost IDs and saving will not work for this player.");
        }

        // 3) Metadata: WristHub publishes its invisibility and voice flags under
        // "WristHub.Invisibility".
        ReadWristHubTag(pid, out bool metaInvisible, out bool wristVoice);

        bool parked = false, hasPose = false, hasBody = false, bodyBelow = false, poseBad = false;
        string poseWhy = null;
        Vector3 lastPose = Vector3.zero, lastBody = Vector3.zero;
        // Below-the-map results count only when the heuristic is on, the scene warm-up has passed,
        // and this player has been seen for more than eight seconds.
        bool checkBelow = useDeep && warm && (now - rec.FirstSeenAt) > HeuristicWarmup;

        // every body position source: the received network poses and the REAL
        // physical pelvis, so a player who fakes one source but not another is seen
        {
            // Each source is classified in order: non-finite, parked, out of bounds, plausible.
            // The last index is the physical pelvis when one was found. One parked source is
            // enough for parked, whatever the others show.
            int n = CollectPositions(np);
            for (int i = 0; i < n; i++)
            {
                bool phys = i == n - 1 && _hasPhys;
                var p = phys ? _phys : _net[i];
                if (!IsFinite(p)) { poseBad = true; continue; }

                if (Near(p, ParkingSpot, tol)) { parked = true; continue; }

                string ob = useDeep ? OutOfBounds(p, haveMe, me, deepY, skyY, far) : null;
                if (ob != null)
                {
                    if (checkBelow) { bodyBelow = true; poseWhy = ob; }
                    continue;
                }
                // Only the first plausible physical position is kept, in lastBody. Only the first
                // plausible network position is kept, in lastPose.
                if (phys) { if (!hasBody) { hasBody = true; lastBody = p; } }
                else if (!hasPose) { hasPose = true; lastPose = p; }
            }
        }

        // an invalid position counts as out of bounds unless the player is parked
        if (poseBad && useDeep && !parked) { bodyBelow = true; poseWhy = "invalid position (NaN/Infinity)"; }

        // 4) record the effective signal and manage its state (with HYSTERESIS)
        bool signal = parked || bodyBelow || metaInvisible;
        // SignalSince marks the start of the current unbroken run of flagged scans and resets to
        // -1 on any clean scan. LastSignalAt is the latest flagged scan and drives the release
        // grace.
        if (signal)
        {
            if (rec.SignalSince < 0f) rec.SignalSince = now;
            rec.LastSignalAt = now;
        }
        else
        {
            rec.SignalSince = -1f;
        }

        rec.PoseSpoof = parked;
        // A parked body takes precedence, so Underworld and its reason are cleared whenever
        // parked is set.
        rec.Underworld = bodyBelow && !parked;
        rec.OobWhy = rec.Underworld ? poseWhy : null;
        rec.MetaInvisible = metaInvisible;
        rec.MetaVoice = wristVoice;

        // remember where we last saw the avatar at a plausible position
        if (!signal)
        {
            // The last-seen position is refreshed only from a clean scan, preferring a network
            // pose over the physical pelvis. The prop estimate is reset only for a player who is
            // not currently Hidden.
            if (hasPose || hasBody)
            {
                rec.LastSeen = hasPose ? lastPose : lastBody;
                rec.LastSeenAt = now;
                rec.HasLastSeen = true;
                rec.LastSeenIsLeak = false;
                if (!rec.Hidden) { rec.HasEstimate = false; rec.OwnedCount = 0; }
            }
        }
        else if (metaInvisible && hasPose)
        {
            // With the WristHub tag set, a plausible network pose is still stored as last seen,
            // but marked as a leak.
            rec.LastSeen = lastPose;
            rec.LastSeenAt = now;
            rec.HasLastSeen = true;
            rec.LastSeenIsLeak = true;
        }

        // The tag wins, then a parked pose. For example, a parked pose with PoseHoldSeconds 2
        // needs two seconds of continuous signal, a below-the-map body needs three, and a WristHub
        // tag turns Hidden on in the same scan.
        float launch = metaInvisible ? 0f : (parked ? hold : HeuristicHold);
        if (signal && (now - rec.SignalSince) >= launch)
        {
            if (!rec.Hidden)
            {
                rec.Hidden = true;
                rec.HiddenSince = now;
                GhostState.RaiseVanished(rec);
            }
        }
        else if (!signal && rec.Hidden && (now - rec.LastSignalAt) > ReleaseGrace)
        {
            rec.Hidden = false;
            GhostState.RaiseReappeared(rec);
        }

        return true;
    }

    // a player who is in the server with NO avatar for a long time gets one alert
    // for as long as that lasts
    private static readonly Dictionary<byte, float> _bodylessSince = new Dictionary<byte, float>();
    /// <summary>
    /// HashSet.Add returning false is what limits the alert to one per bodyless stretch.
    /// </summary>
    private static readonly HashSet<byte> _bodylessWarned = new HashSet<byte>();
    private static readonly List<byte> _bodylessNow = new List<byte>();
    private static readonly List<byte> _bodylessDrop = new List<byte>();

    // every valid player ID that has no scanned body this scan
    private static void CheckBodyless(float now)
    {
        // Relies on _rigged from the scan that just ran: a valid remote ID missing from it has no
        // scanned body.
        _bodylessNow.Clear();
        foreach (var pid in PlayerIDManager.PlayerIDs)
        {
            if (pid == null || pid.IsMe || !pid.IsValid) continue;
            byte id = pid.SmallID;
            if (_rigged.Contains(id)) continue;   // has a rigged body - fine
            _bodylessNow.Add(id);

            // The first bodyless scan only records the start time. For example, first missed at
            // 100 s, the alert fires at the first scan after 130 s.
            if (!_bodylessSince.TryGetValue(id, out float since)) { _bodylessSince[id] = now; continue; }
            if (now - since <= BodylessSeconds || !_bodylessWarned.Add(id)) continue;

            Alerts.NoBody(id, ReadPlatformId(pid), (int)BodylessSeconds);
        }
        // IDs that have a body again or have left are forgotten, so a later bodyless stretch
        // starts a new 30-second count and can alert again.
        _bodylessDrop.Clear();
        foreach (var kv in _bodylessSince)
            if (!_bodylessNow.Contains(kv.Key)) _bodylessDrop.Add(kv.Key);
        for (int i = 0; i < _bodylessDrop.Count; i++)
        {
            _bodylessSince.Remove(_bodylessDrop[i]);
            _bodylessWarned.Remove(_bodylessDrop[i]);
        }
    }

    // Shapes: "v1:<flags>" / "v2:<flags>" / "v2:<flags>:..."; only the bits we
    // KNOW are accepted.
    private static void ReadWristHubTag(PlayerID pid, out bool invisible, out bool voice)
    {
        // Both outputs default to false, so a missing or malformed tag reads as neither invisible
        // nor voice.
        invisible = false;
        voice = false;
        try
        {
            var pm = pid.Metadata;
            if (pm == null) return;
            var nm = pm.Metadata;   // read-only
            if (nm == null) return;
            string tag;
            if (!nm.TryGetMetadata(WristHubKey, out tag)) return; // key absent = no mod
            if (string.IsNullOrWhiteSpace(tag) || tag.Length < 4) return;   // 'v1:X' = smallest form
            if (!tag.StartsWith("v1:", StringComparison.Ordinal) && !tag.StartsWith("v2:", StringComparison.Ordinal)) return;

            // For example, "v2:3:x" leaves "3:x", and the part before the colon parses to 3,
            // giving invisible and voice. "v1:5" is rejected because 5 has bit 2 set, which
            // ReservedBits covers.
            string rest = tag.Substring(3);
            int colon = rest.IndexOf(':');
            byte bits;
            // byte.TryParse rejects non-numbers and values outside 0 to 255, leaving both flags
            // false.
            if (!byte.TryParse(colon < 0 ? rest : rest.Substring(0, colon), out bits)) return;
            if ((bits & ReservedBits) != 0) return;     // reserved bits must be 0
            invisible = (bits & BitInvisible) != 0;
            voice = (bits & BitVoice) != 0;
        }
        catch (Exception e) { DebugLog.Error("ReadWristHubTag", e); }
    }

    // flags of the WristHub tag
    private const int ReservedBits = 252;
    private const int BitInvisible = 1;
    private const int BitVoice = 2;

    // NetworkPlayer.Username can throw before the name exists
    private static string SafeName(NetworkPlayer np, byte id)
    {
        // Falls back to Player# plus the small ID, for example Player#7, which CheckImpersonation
        // never matches against saved ghosts.
        string n = null;
        try { n = np.Username; } catch (Exception) { n = null; }
        return CleanName(n, "Player#" + id);
    }

    // usable single-line name, or fallback
    // - drops line/paragraph separators, control and format characters,
    //   private-use and unassigned code points
    // - drops < and >
    // - 32-char cap and trim
    internal static string CleanName(string raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var sb = new System.Text.StringBuilder(raw.Length);
        for (int k = 0; k < raw.Length; k++)
        {
            var ch = raw[k];
            switch (ch)
            {
                case '<': continue;
                case '>': continue;
            }
            var cat = char.GetUnicodeCategory(ch);
            switch (cat)
            {
                case System.Globalization.UnicodeCategory.LineSeparator:
                case System.Globalization.UnicodeCategory.ParagraphSeparator:
                case System.Globalization.UnicodeCategory.Control:
                case System.Globalization.UnicodeCategory.Format:
                case System.Globalization.UnicodeCategory.PrivateUse:
                case System.Globalization.UnicodeCategory.OtherNotAssigned:
                    continue;
                default:
                    sb.Append(ch);
                    // Moving k past the end stops the loop once 32 characters are kept. Trimming
                    // happens afterwards, so the result can be shorter than 32.
                    if (sb.Length >= 32) k = raw.Length;   // stop at the cap
                    break;
            }
        }
        var s = sb.ToString().Trim();
        // A name made only of removed characters or whitespace returns the fallback.
        return s.Length == 0 ? fallback : s;
    }

    /// <summary>
    /// A per-axis box test, not a sphere: each coordinate must differ by at most tol.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b, float tol)
    {
        return Mathf.Abs(a.x - b.x) <= tol && Mathf.Abs(a.y - b.y) <= tol && Mathf.Abs(a.z - b.z) <= tol;
    }

    // a malformed pose packet can carry NaN/Infinity - never feed it to comparisons/log
    private static bool IsFinite(Vector3 v)
    {
        return !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
              || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));
    }

    // Read every body position LabFusion already received for this player. Nothing
    // is sent, nothing is touched - read locally on our own machine.
    //   _net[..] = ReceivedPelvisPose.Position, RigPose.PelvisPose.Position
    //   _hasPhys/_phys = pelvis Rigidbody.position (counted last)
    private static int CollectPositions(NetworkPlayer np)
    {
        // Returns how many sources were found, with the physical pelvis always counted last when
        // _hasPhys is true. ScanPlayer relies on this order to tell the physical source by its
        // index.
        int net = 0;
        _hasPhys = false;
        try
        {
            // built but no pose packet yet - Position would be Vector3.zero
            if (!np.HasRig) return 0;
            if (_hasReceivedPose != null)
            {
                object v = _hasReceivedPose.GetValue(np, null);
                // Only an explicit false stops collection. A missing property or a non-bool value
                // lets reading continue.
                if (v is bool && !(bool)v) return 0;
            }

            if (_receivedPelvis != null)
            {
                var b = _receivedPelvis.GetValue(np, null) as BodyPose;
                if (b != null) _net[net++] = b.Position;
            }

            var pose = np.RigPose;
            if (pose != null && pose.PelvisPose != null)
                _net[net++] = pose.PelvisPose.Position;

            var skeleton = np.RigSkeleton;
            if (skeleton != null)
            {
                var body = skeleton.PhysicsPelvis;
                if (body != null) { _phys = body.position; _hasPhys = true; net++; }
            }
        }
        catch (Exception e) { DebugLog.Error("CollectPositions", e); }
        // After an exception, the count so far is returned. _hasPhys is set only once the pelvis
        // has been read.
        return net;
    }
}
