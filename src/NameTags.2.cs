/*
 * Colours remote players' name tags red when their record is not a friend, GhostHistory reports
 * them as having been invisible, and both the RedNameTags and Enabled settings are on. The tag is
 * read from NetworkPlayer's private _nametag field through reflection. The original colour is
 * stashed per SmallID before painting, and restored and forgotten once the player no longer
 * qualifies. Stash entries for players who are no longer present are discarded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;

namespace GhostBuster;

// Red name tag on players who have been invisible, restored to the original colour otherwise.
internal static class NameTags
{
    private static readonly Color Red = new Color(1f, 0.15f, 0.15f, 1f);
    private static readonly Dictionary<byte, Color> _orig = new();
    private static readonly HashSet<byte> _seen = new();
    private static readonly List<byte> _drop = new();
    private static FieldInfo _field;
    private static bool _bound;

    private static void Bind()
    {
        if (_bound) return;
        _bound = true;
        try { _field = typeof(NetworkPlayer).GetField("_nametag", BindingFlags.Instance | BindingFlags.NonPublic); }
        catch (Exception e) { _field = null; DebugLog.Error("NameTags.Bind", e); }
    }

    internal static string BindReport()
    {
        Bind();
        return "  NetworkPlayer._nametag: " + (_field != null ? "found" : "NOT FOUND (red name tags will not work)") + "\r\n";
    }

    internal static void Update()
    {
        Bind();
        if (_field == null) return;
        // If either setting is turned off, every stashed colour is restored on the next call.
        bool on = Settings.RedNameTags.Value && Settings.Enabled.Value;

        _seen.Clear();
        foreach (NetworkPlayer np in NetworkPlayer.Players)
        {
            if (np == null) continue;
            PlayerID pid = np.PlayerID;
            if (pid == null || pid.IsMe || !pid.IsValid) continue;
            byte id = pid.SmallID;
            _seen.Add(id);

            GhostRecord rec = GhostState.Get(id);
            bool cloaked = on && rec != null && !rec.Friend && GhostHistory.WasInvisible(rec);
            if (cloaked)
            {

                RigNameTag tag = _field.GetValue(np) as RigNameTag;
                if (tag != null)
                {
                    // The colour is stashed only the first time, so later calls never record red
                    // as the original.
                    if (!_orig.ContainsKey(id)) _orig[id] = tag.Color;
                    tag.Color = Red;
                }
            }
            else if (_orig.TryGetValue(id, out Color c))
            {

                RigNameTag tag = _field.GetValue(np) as RigNameTag;
                if (tag != null)
                {
                    tag.Color = c;
                    // The stash entry is removed only after the colour is restored, so a tag that
                    // cannot be read yet is retried on the next call.
                    _ = _orig.Remove(id);
                }
            }
        }

        // players who left: drop the stash so a rejoin gets a fresh read of the colour
        _drop.Clear();
        foreach (KeyValuePair<byte, Color> kv in _orig)
            if (!_seen.Contains(kv.Key)) _drop.Add(kv.Key);
        for (int i = 0; i < _drop.Count; i++) _ = _orig.Remove(_drop[i]);
    }
}
