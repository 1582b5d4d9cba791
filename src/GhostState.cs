/*
 * Holds the shared live state for the current lobby: a GhostRecord per player id in Records, lobby
 * and scan flags, and the events other parts react to. Changes are published through the Raise
 * methods and RemoveRecord, which invoke the matching event and then set Dirty, which
 * GhostMenu.Tick picks up to rebuild the menu. GhostRecord gathers a player's identity, detection
 * flags, last-seen and estimated positions and rig snapshot, and derives display text for the
 * detection method and the likely tool. HiddenList, HiddenCount and TryGetBestMarker are the read
 * side used by the menu and alerts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace GhostBuster
{
    /// <summary>
    /// One player in the current lobby, stored in GhostState.Records under Id.
    /// </summary>
    internal sealed class GhostRecord
    {
        /// <summary>
        /// GhostHistory combines this with Lobby to key players who have no platform ID.
        /// </summary>
        public byte Id;
        public string Name = "";
        public string GhostId = "";       // current lobby + id, changes every time the id changes
        public string PlatformId;         // Steam / EOS account id, the stable identity
        public int Lobby;

        public float SignalSince = -1f;   // -1 = no candidate signal in progress
        public float LastSignalAt = -100f;
        public float LastAlertAt = -100f; // per ghost
        public bool Known;                // platform ID was already in the saved list when they joined
        public bool KnownAnnounced;       // join alert already fired, so a name change does not fire it again
        public bool EverHidden;           // was invisible this session; a rename then becomes a fresh vanish
        public float FirstSeenAt;
        public bool PlatformWarned;       // platform ID unreadable this session, so warn once
        public string OobWhy;             // why the out-of-bounds check fired, for the menu info line
        public float QuietUntil;          // ignore the sequence while a scene load is running
        public string ImpersonationFor;   // latched name: the name already reported as an impersonation

        /// <summary>
        /// The flag HiddenCount and HiddenList filter on; GhostHistory.OnSeen also checks it before
        /// returning a left player to Visible.
        /// </summary>
        public bool Hidden;

        // Wrist-flap: they keep popping their head in and out of the hideout.
        public int Flaps;
        public float FlapWindowStart;

        // Test ghost bookkeeping (single test ghost).
        public bool IsTest;
        public float TestExpiresAt;
        public Vector3 TestCenter;
        public float TestStart;

        // Last known place.
        public bool HasLastSeen;
        public Vector3 LastSeen;
        public float LastSeenAt;
        public bool LastSeenIsLeak;

        // What we think happened.
        public bool PoseSpoof;
        public bool Underworld;
        public bool MetaInvisible;
        public bool MetaVoice; // it is their voice that is invisible, not their body

        /// <summary>
        /// A real-time clock value; the menu subtracts it from realtimeSinceStartup to get the
        /// invisible-now duration and the minute count in its signature.
        /// </summary>
        public float HiddenSince;

        // Entity estimate: where their owned props were (median) when they vanished,
        // and whether that estimate is still live (props still gone from that place).
        public bool HasEstimate;
        public Vector3 Estimate;
        public bool EstimateLive;
        public int OwnedCount;
        public float EstimateAt;

        // Rig outline cached from the last live frame, for ghosts with no marker.
        public bool HasRig;
        public Vector3 RigHead, RigLeft, RigRight;
        public Quaternion RigHeadRot;
        public float RigAt;

        public bool Friend;  // allowed: spawns nothing, still logged and listed

        /// <summary>
        /// Joins the set flags with " + ". For example, PoseSpoof and Underworld with no OobWhy
        /// give "pose-spoof + out-of-bounds(?)", and no flags give "none".
        /// </summary>
        public string MethodText()
        {
            string s = "";
            if (PoseSpoof) s += " + pose-spoof";
            if (MetaInvisible) s += " + WristHub-tag";
            if (Underworld) s += " + out-of-bounds(" + (OobWhy ?? "?") + ")";
            if (IsTest) s += " + test";
            return s.Length == 0 ? "none" : s.Substring(3);
        }

        /// <summary>
        /// Picks a single label by priority: MetaInvisible first, then PoseSpoof, then Underworld,
        /// else "?". GhostHistory stores the result on every vanish.
        /// </summary>
        public string Tool()
        {
            if (MetaInvisible) return "WristHub";
            if (PoseSpoof) return "WristHub or GhostMode";
            if (Underworld) return "unknown variant";
            return "?";
        }
    }

    // Single shared store of the players in the current lobby.
    internal static class GhostState
    {
        /// <summary>
        /// Keyed by the byte player id.
        /// </summary>
        internal static readonly Dictionary<byte, GhostRecord> Records = new Dictionary<byte, GhostRecord>();

        /// <summary>
        /// Set by every change the menu shows; cleared only by GhostMenu.Rebuild.
        /// </summary>
        internal static bool Dirty;
        internal static int Scanned;
        internal static bool FusionPresent;
        internal static bool InServer;
        internal static int LobbyIndex;
        internal static float SceneChangedAt;

        internal static event Action<GhostRecord> Vanished;
        internal static event Action<GhostRecord> Reappeared;
        internal static event Action<GhostRecord> Left;
        internal static event Action<GhostRecord, SavedGhost, bool> KnownJoined; // renamed = joined under a name they were not saved as

        internal static void RaiseVanished(GhostRecord r)
        {
            // Set before the event, so handlers such as WasInvisible already see the player as
            // hidden this session.
            r.EverHidden = true;
            // The null-conditional call skips raising when nothing is subscribed.
            Vanished?.Invoke(r);
            Dirty = true;
        }

        internal static void RaiseReappeared(GhostRecord r)
        {
            Reappeared?.Invoke(r);
            Dirty = true;
        }

        internal static void RaiseKnownJoined(GhostRecord r, SavedGhost s, bool renamed)
        {
            KnownJoined?.Invoke(r, s, renamed);
            Dirty = true;
        }

        internal static void RemoveRecord(byte id)
        {
            // Unknown ids are ignored. The record is removed before Left fires, so handlers
            // receive it but can no longer find it in Records.
            if (!Records.TryGetValue(id, out GhostRecord r)) return;
            Records.Remove(id);
            Left?.Invoke(r);
            Dirty = true;
        }

        internal static int HiddenCount()
        {
            int n = 0;
            foreach (GhostRecord r in Records.Values) if (r.Hidden) n++;
            return n;
        }

        internal static List<GhostRecord> HiddenList()
        {
            List<GhostRecord> l = new List<GhostRecord>();
            foreach (GhostRecord r in Records.Values) if (r.Hidden) l.Add(r);
            // Case-insensitive by name, which is the order of the invisible-now page.
            l.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return l;
        }

        internal static GhostRecord Get(byte id) => Records.TryGetValue(id, out GhostRecord r) ? r : null;

        internal static void RefreshFriendFlags()
        {
            // Friend is cached on each record, so this recomputes every flag from the allowed list
            // after the list changes.
            foreach (GhostRecord r in Records.Values) r.Friend = Settings.IsFriend(r.Name, r.PlatformId);
            Dirty = true;
        }

        // Best known position, used for the beacon and "go to marker". Estimate
        // first, then the last place.
        internal static bool TryGetBestMarker(GhostRecord r, out Vector3 pos, out string kind)
        {
            if (r.HasEstimate) { pos = r.Estimate; kind = "estimated"; return true; }
            // A leaked position is labelled apart from an ordinary sighting. With neither source,
            // the method returns false with a zero vector and kind "none".
            if (r.HasLastSeen) { pos = r.LastSeen; kind = r.LastSeenIsLeak ? "leaked" : "last seen"; return true; }
            pos = Vector3.zero;
            kind = "none";
            return false;
        }
    }

    // Line renderers that draw the rig outline of a ghost.
    internal sealed class RigDraw
    {
        public GameObject Root;
        public LineRenderer Body;
        public LineRenderer Head;
    }
}
