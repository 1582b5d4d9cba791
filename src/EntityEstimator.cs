/*
 * Estimates where a player is from the networked entities they own. Every registered entity whose
 * owner has the record's small ID is read through its Marrow extender. Positions that are NaN or
 * deep below the map are skipped, and each entity's movement since the previous call is detected.
 * The densest 15 m cluster, preferring props that moved, becomes the record's estimate. _last
 * persists across calls and is shared by every player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using LabFusion.Entities;
using LabFusion.Player;

using UnityEngine;

namespace GhostBuster;

// Where a player's GRABBED PROPS are, and whether they are MOVING. Read-only:
// GetExtender<T>() returns an existing extender and changes no ownership.
internal static class EntityEstimator
{
    private static readonly List<Vector3> _pts = new List<Vector3>(64);
    private static readonly List<Vector3> _mov = new List<Vector3>(32);
    /// <summary>
    /// Keyed by entity object and cleared wholesale past 4000 entries; for one call after that, no
    /// entity counts as moving.
    /// </summary>
    private static readonly Dictionary<NetworkEntity, Vector3> _last
        = new Dictionary<NetworkEntity, Vector3>();

    private static MethodInfo _getExtender;
    private static bool _bound;

    private static void Bind()
    {
        if (_bound) return;
        _bound = true;
        try
        {
            // only the zero-argument overload
            var m = System.Linq.Enumerable.FirstOrDefault(typeof(NetworkEntity).GetMethods(
                        BindingFlags.Instance | BindingFlags.Public),
                    mi => mi.Name == "GetExtender" && mi.IsGenericMethodDefinition
                          && mi.GetParameters().Length == 0);
            if (m != null) _getExtender = m.MakeGenericMethod(typeof(LabFusion.Entities.IMarrowEntityExtender));
        }
        catch (Exception e) { _getExtender = null; DebugLog.Error("EntityEstimator.Bind", e); }
    }

    // printed by 'gbdiag' so a mod author can debug their setup remotely
    internal static string BindReport()
    {
        Bind();
        return "  NetworkEntity.GetExtender<IMarrowEntityExtender>: "
             + (_getExtender != null ? "found" : "NOT FOUND (prop estimate is off)") + "\r\n";
    }

    internal static void Update(GhostRecord rec, float now)
    {
        Bind();
        // With no extender method, only HasEstimate is cleared; OwnedCount and EstimateLive keep
        // their values.
        if (_getExtender == null) { rec.HasEstimate = false; return; }

        _pts.Clear();
        _mov.Clear();
        if (_last.Count > 4000) _last.Clear();

        try
        {
            var em = NetworkEntityManager.IDManager;
            if (em == null) return;
            var reg = em.RegisteredEntities;
            if (reg == null) return;
            var map = reg.IDEntityLookup;
            if (map == null) return;

            foreach (var kv in map)
            {
                var e = kv.Value;
                if (e == null || !e.HasOwner) continue;
                var owner = e.OwnerID;
                if (owner == null || owner.SmallID != rec.Id) continue;

                var ext = _getExtender.Invoke(e, null) as LabFusion.Entities.IMarrowEntityExtender;
                if (ext == null) continue;
                var marrow = ext.MarrowEntity;           // MarrowEntity : Entity : Component
                if (marrow == null) continue;
                var p = marrow.transform.position;
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)) continue;
                if (p.y < -200f) continue;
                if (Mathf.Abs(p.y + 4096f) < 50f) continue;   // parking spot = not grabbed

                // The movement threshold is a squared distance: 0.0009 means more than 3 cm since
                // the last call. An entity's first sighting never counts as moving.
                if (_last.TryGetValue(e, out var prev) && (p - prev).sqrMagnitude > 0.0009f) _mov.Add(p);
                _last[e] = p;
                _pts.Add(p);
                // Scanning stops at 200 collected positions, so later owned entities are not
                // considered in this call.
                if (_pts.Count >= 200) break;                // cap the cost on huge worlds
            }
        }
        catch (Exception e) { _pts.Clear(); _mov.Clear(); DebugLog.Error("EntityEstimator.Update", e); }

        // Having no owned props clears the estimate, its live flag and the count together.
        if (_pts.Count == 0) { rec.HasEstimate = false; rec.EstimateLive = false; rec.OwnedCount = 0; return; }

        // centre of the densest cluster (15 m radius): total territory is noise,
        // the cluster where they are actually working is the signal. ONLY the props
        // they are MOVING right now count, so a wall full of spawnables they are not
        // touching does not drag the estimate away from them.
        var src = _mov.Count > 0 ? _mov : _pts;
        // Counts each point's neighbours within 15 m, itself included, and ties keep the earlier
        // point. For example, x 0, 10 and 40 give counts 2, 2 and 1, so point 0 wins, and
        // averaging 0 and 10 gives x 5.
        int best = 0, bestCount = -1;
        for (int i = 0; i < src.Count; i++)
        {
            int c = 0;
            for (int j = 0; j < src.Count; j++)
                if ((src[i] - src[j]).sqrMagnitude <= 15f * 15f) c++;
            if (c > bestCount) { bestCount = c; best = i; }
        }
        var sum = Vector3.zero;
        int used = 0;
        for (int i = 0; i < src.Count; i++)
            if ((src[best] - src[i]).sqrMagnitude <= 15f * 15f)
            {
                sum += src[i];
                used++;
            }

        rec.Estimate = sum / Mathf.Max(1, used);
        rec.HasEstimate = true;
        // EstimateLive tells whether the estimate came from moving props; OwnedCount counts every
        // sampled prop either way.
        rec.EstimateLive = _mov.Count > 0;
        rec.OwnedCount = _pts.Count;
        rec.EstimateAt = now;
    }
}
