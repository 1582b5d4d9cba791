/*
 * Each update walks the remote players and turns red the tag of any non-friend that GhostHistory
 * reports as once invisible, while both the feature and the mod are enabled. The first time a tag
 * is turned red, its previous colour is kept in _orig by small ID. When the player stops
 * qualifying, that colour is put back and the entry removed. Entries for players who are no longer
 * present are dropped without any restore.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using LabFusion.Entities;

using UnityEngine;

namespace GhostBuster;

// Colours the name tag of a player who was invisible red (and strips < and >
// from it), restoring the original colour once the player no longer qualifies.
// Only the local copy of the tag is changed.
internal static class NameTags {
    private static readonly Color Red = new Color(1f, 0.15f, 0.15f, 1f);
    private static readonly Dictionary<byte, Color> _orig = new Dictionary<byte, Color>();
    private static readonly HashSet<byte> _seen = new HashSet<byte>();
    private static readonly List<byte> _drop = new List<byte>();

    private static FieldInfo _field;
    private static bool _bound;

    private static void Bind() {
        if (_bound) return;
        _bound = true;
        try {
            // The non-public _nametag field is found once; without it, Update does nothing.
            _field = typeof(NetworkPlayer).GetField("_nametag", BindingFlags.Instance | BindingFlags.NonPublic);
        }
        catch (Exception e) { _field = null; DebugLog.Error("NameTags.Bind", e); }
    }

    // printed by 'gbdiag' so a mod author can debug their setup remotely
    internal static string BindReport() {
        Bind();
        return "  NetworkPlayer._nametag: " + (_field != null ? "found" : "NOT FOUND (red name tags will not work)") + "\r\n";
    }

    internal static void Update() {
        Bind();
        if (_field == null) return;
        bool on = Settings.RedNameTags.Value && Settings.Enabled.Value;

        _seen.Clear();
        foreach (var np in NetworkPlayer.Players) {
            if (np == null) continue;
            var pid = np.PlayerID;
            if (pid == null || pid.IsMe || !pid.IsValid) continue;
            byte id = pid.SmallID;
            _seen.Add(id);
            var rec = GhostState.Get(id);
            bool flag = on && rec != null && !rec.Friend && GhostHistory.WasInvisible(rec);

            var tag = _field.GetValue(np) as RigNameTag;
            if (tag == null) continue;
            if (flag) {
                // Saved only on the first red pass, so later passes never store red as the
                // original.
                if (!_orig.ContainsKey(id)) _orig[id] = tag.Color;
                tag.Color = Red;
                var cur = tag.Username;
                // Brackets are removed only when present, so an unchanged name is not rewritten.
                if (cur != null && (cur.IndexOf('<') >= 0 || cur.IndexOf('>') >= 0))
                    tag.Username = cur.Replace("<", "").Replace(">", "");
            }
            else if (_orig.TryGetValue(id, out var c)) {
                tag.Color = c;
                _orig.Remove(id);
            }
        }

        _drop.Clear();
        foreach (var kv in _orig)
            if (!_seen.Contains(kv.Key)) _drop.Add(kv.Key);
        for (int i = 0; i < _drop.Count; i++) _orig.Remove(_drop[i]);
    }
}
