/*
 * Estimates where a player is by looking at the network entities that player owns, for use when
 * the player's own position cannot be trusted. Bind looks up the generic
 * NetworkEntity.GetExtender<IMarrowEntityExtender> once through reflection. Update then walks the
 * registered entity table, keeps that player's entity positions, and prefers the entities that
 * moved since the previous call. It picks the densest 15 m cluster and writes the cluster's
 * centroid into the GhostRecord. The point buffers and the per-entity last-position map are static
 * and shared across every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;

namespace GhostBuster;

// Position estimate for a hidden player: the densest cluster of the entities the player
// owns, shown while their own root cannot be trusted.
internal static class EntityEstimator
{
    private static MethodInfo _getExtender;
    private static bool _bound;

    private static readonly List<Vector3> _pts = new(64);
    private static readonly List<Vector3> _mov = new(32);
    private static readonly Dictionary<NetworkEntity, Vector3> _last = new();

    private static void Bind()
    {
        // _bound is set before the lookup, so a failed or missing binding is not retried and the
        // estimate stays off.
        if (_bound) return;
        _bound = true;
        try
        {
            MethodInfo def = typeof(NetworkEntity).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetExtender" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (def != null)
                _getExtender = def.MakeGenericMethod(typeof(IMarrowEntityExtender));
        }
        catch (Exception e) { _getExtender = null; DebugLog.Error("EntityEstimator.Bind", e); }
    }

    internal static string BindReport()
    {
        Bind();
        return "  NetworkEntity.GetExtender<IMarrowEntityExtender>: "
            + (_getExtender != null ? "found" : "NOT FOUND (prop estimate is off)") + "\r\n";
    }

    internal static void Update(GhostRecord rec, float now)
    {
        Bind();
        if (_getExtender == null) { rec.HasEstimate = false; return; }
        _pts.Clear();
        _mov.Clear();

        // This bounds the memory of the last-position map. After it is cleared, no entity has a
        // previous position, so that call finds no moving points and falls back to using all of
        // them.
        if (_last.Count > 4000) _last.Clear();

        try
        {
            EntityIDManager<NetworkEntity> idm = NetworkEntityManager.IDManager;
            if (idm == null) return;
            EntityIDList<NetworkEntity> list = idm.RegisteredEntities;
            if (list == null) return;
            Dictionary<ushort, NetworkEntity> map = list.IDEntityLookup;
            if (map == null) return;

            foreach (KeyValuePair<ushort, NetworkEntity> kv in map)
            {
                NetworkEntity ent = kv.Value;
                if (ent == null || !ent.HasOwner) continue;
                PlayerID owner = ent.OwnerID;
                if (owner == null || owner.SmallID != rec.Id) continue;

                // GetExtender takes no parameters, so it is invoked with null arguments. Any
                // result that is not an IMarrowEntityExtender, including null, skips the entity.
                if (_getExtender.Invoke(ent, null) is not IMarrowEntityExtender ext) continue;
                MarrowEntity me = ext.MarrowEntity;
                if (me == null) continue;

                Vector3 p = me.transform.position;
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)) continue;
                // skip anything far below the map and the parking spot
                if (p.y < -200f) continue;
                if (Mathf.Abs(p.y + 4096f) < 50f) continue;

                // only props that MOVE count as live
                if (_last.TryGetValue(ent, out Vector3 prev) && (p - prev).sqrMagnitude > 0.03f * 0.03f)
                    _mov.Add(p);
                // The map is keyed per entity rather than per player, so calls for different
                // records never overwrite each other's history.
                _last[ent] = p;

                _pts.Add(p);
                // Capping at 200 points limits the quadratic cluster pass below to 40,000 distance
                // checks.
                if (_pts.Count >= 200) break;
            }
        }
        catch (Exception e)
        {
            // Partial lists are discarded so that a mid-walk failure ends in the no-estimate
            // branch below.
            _pts.Clear();
            _mov.Clear();
            DebugLog.Error("EntityEstimator.Update", e);
        }

        if (_pts.Count == 0)
        {
            rec.HasEstimate = false;
            rec.EstimateLive = false;
            rec.OwnedCount = 0;
            return;
        }

        // densest cluster, then the centroid of its members
        List<Vector3> set = _mov.Count > 0 ? _mov : _pts;
        // Each point counts itself, so every count is at least 1 and the first point always beats
        // -1. A strict > means ties keep the earliest index. For example, points at x=0, 10 and 40
        // give counts 2, 2 and 1, so index 0 wins.
        int bestIdx = 0, bestCnt = -1;
        for (int i = 0; i < set.Count; i++)
        {
            int cnt = 0;
            for (int j = 0; j < set.Count; j++)
                if ((set[i] - set[j]).sqrMagnitude <= 15f * 15f) cnt++;
            if (cnt > bestCnt) { bestCnt = cnt; bestIdx = i; }
        }
        Vector3 sum = Vector3.zero;
        int used = 0;
        // Continuing that example, the neighbours of x=0 within 15 m are x=0 and x=10, so the
        // estimate is x=5.
        for (int i = 0; i < set.Count; i++)
        {
            if ((set[bestIdx] - set[i]).sqrMagnitude <= 15f * 15f)
            {
                sum += set[i];
                used++;
            }
        }
        rec.Estimate = sum / Mathf.Max(1, used);
        rec.HasEstimate = true;
        rec.EstimateLive = _mov.Count > 0;
        // OwnedCount counts every accepted owned position, not only the members of the cluster.
        rec.OwnedCount = _pts.Count;
        rec.EstimateAt = now;
    }
}
