using System;
using System.Collections.Generic;
using UnityEngine;

namespace GhostBuster;

/// <summary>Live record for one player in the current lobby.</summary>
internal sealed class GhostRecord
{
    /// <summary>
    /// This is the key of GhostState.Records.
    /// </summary>
    public byte Id;                 // PlayerId.SmallId
    public string Name = "";
    public string GhostId = "";
    public string PlatformId;       // Steam/EOS account ID; null if unknown
    public int Lobby;               // lobby index the IDs were handed out in
    public bool Known;              // matches a saved ghost at join time
    public bool KnownAnnounced;     // we already sent the known-ghost alert
    public bool EverHidden;         // this player has been recorded as invisible at least once
    public float FirstSeenAt;

    /// <summary>
    /// -1 means no signal. Any real time from realtimeSinceStartup is 0 or more.
    /// </summary>
    public float SignalSince = -1f; // when a signal was first (re)seen, -1 = none
    /// <summary>
    /// Starting at -100 puts these at least 100 s in the past, so elapsed-time checks pass right
    /// after startup.
    /// </summary>
    public float LastSignalAt = -100f;
    public float LastAlertAt = -100f;
    public bool PlatformWarned;

    public bool Hidden;             // currently matching a signal
    public bool IsTest;             // our own test ghost
    public float TestExpiresAt;
    public Vector3 TestCenter;      // test ghost wanders near where it was spawned
    public float TestStart;
    public bool PoseSpoof;
    public bool Underworld;
    public bool MetaInvisible;
    public bool MetaVoice;
    public float HiddenSince;

    // Where this ghost was last seen (while we could still see them)
    public bool HasLastSeen;
    public Vector3 LastSeen;
    public float LastSeenAt;
    public bool LastSeenIsLeak;     // came from a leaked entity/object position rather than the rig

    // Where we think this ghost is right now (may be refreshed while they are invisible)
    public bool HasEstimate;
    public Vector3 Estimate;
    public bool EstimateLive;
    public int OwnedCount;          // how many objects belong to them
    public float EstimateAt;

    // Cached visible stick figure
    public bool HasRig;
    public Vector3 RigHead;
    public Vector3 RigLeft;
    public Vector3 RigRight;
    public Quaternion RigHeadRot;
    public float RigAt;

    public bool Friend;

    /// <summary>Which detection methods currently match this player, for display.</summary>
    public string MethodText()
    {
        string s = "";
        if (PoseSpoof) s += "pose-spoof ";
        if (MetaInvisible) s += "WristHub-tag ";
        if (Underworld) s += "under-world ";
        if (IsTest) s += "test ";
        // Trimming first avoids a trailing " + ". For example, "pose-spoof under-world " becomes
        // "pose-spoof + under-world".
        return s.Length == 0 ? "none" : s.Trim().Replace(" ", " + ");
    }

    /// <summary>The tool the player probably uses, inferred from the detection method.</summary>
    public string Tool()
    {
        // The order sets priority. A WristHub tag wins over a pose-spoof or under-world match.
        if (MetaInvisible) return "WristHub";
        if (PoseSpoof) return "WristHub or GhostMode";
        if (Underworld) return "unknown variant";
        return "?";
    }
}

/// <summary>Live state the menu and the status command read from.</summary>
internal static class GhostState
{
    internal static readonly Dictionary<byte, GhostRecord> Records = new();
    internal static bool Dirty;             // menu state changed, rebuild when the player is not looking at the lists
    internal static int Scanned;            // players we could see and compare
    internal static bool FusionPresent;
    internal static bool InServer;
    internal static int LobbyIndex;

    internal static event Action<GhostRecord> Vanished;
    internal static event Action<GhostRecord> Reappeared;
    internal static event Action<GhostRecord> Left;
    internal static event Action<GhostRecord, SavedGhost, bool> KnownJoined;

    internal static void RaiseVanished(GhostRecord r)
    {
        // Set before the handlers run, so WasInvisible already sees it inside them.
        r.EverHidden = true;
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
        if (!Records.TryGetValue(id, out GhostRecord r)) return;
        // Removed before Left fires, so handlers get the record itself but can no longer find it
        // in Records by ID.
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
        // Each call returns a new list sorted by name (ignoring case), so callers can change it
        // freely.
        List<GhostRecord> list = new();
        foreach (GhostRecord r in Records.Values) if (r.Hidden) list.Add(r);
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    internal static GhostRecord Get(byte id) => Records.TryGetValue(id, out GhostRecord r) ? r : null;

    internal static void RefreshFriendFlags()
    {
        foreach (GhostRecord r in Records.Values) r.Friend = Settings.IsFriend(r.Name);
        Dirty = true;
    }

    internal static bool TryGetBestMarker(GhostRecord r, out Vector3 pos, out string kind)
    {
        // Prefers the estimate, then the last sighting. With neither, it returns false and the
        // zero vector.
        if (r.HasEstimate)
        {
            pos = r.Estimate;
            kind = "estimated";
            return true;
        }
        if (r.HasLastSeen)
        {
            pos = r.LastSeen;
            kind = r.LastSeenIsLeak ? "leaked" : "last seen";
            return true;
        }
        pos = Vector3.zero;
        kind = "none";
        return false;
    }
}

/// <summary>Line renderers that draw a stick figure of a hidden player.</summary>
internal sealed class RigDraw
{
    public GameObject Root;
    public LineRenderer Body;
    public LineRenderer Head;
}
