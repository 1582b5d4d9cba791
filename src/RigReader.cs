/*
 * Finds the network player with the record's small ID and stores its head and both hands relative
 * to the physical pelvis, plus the head rotation and the time. Any missing piece or implausible
 * distance sets HasRig false and leaves the earlier offsets untouched. Only a complete read sets
 * HasRig true.
 */
using System;

using LabFusion.Entities;

using UnityEngine;

namespace GhostBuster;

// Where a player's body really is, relative to its own pelvis. Read and copied
// locally - nothing is sent, nothing is touched.
internal static class RigReader {
    internal static void Update(GhostRecord rec, float now) {
        try {
            foreach (var np in NetworkPlayer.Players) {
                if (np == null) continue;
                var pid = np.PlayerID;
                if (pid == null || pid.SmallID != rec.Id) continue;
                if (!np.HasRig) {
                    rec.HasRig = false;
                    return;
                }

                var skeleton = np.RigSkeleton;
                if (skeleton == null) {
                    rec.HasRig = false;
                    return;
                }

                var pelvisRb = skeleton.PhysicsPelvis;
                var tracked = skeleton.TrackedPoints;
                // Tracked points 0, 1 and 2 are read as head, left hand and right hand, so all
                // three must exist.
                if (pelvisRb == null || tracked == null || tracked.Length < 3
                    || tracked[0] == null || tracked[1] == null || tracked[2] == null) {
                    rec.HasRig = false;
                    return;
                }

                var pelvis = pelvisRb.position;
                var head = tracked[0].position - pelvis;
                var left = tracked[1].position - pelvis;
                var right = tracked[2].position - pelvis;

                // Real avatars keep head and hands close to the pelvis. A head or
                // hand flung far away is not a usable pose.
                if (head.magnitude > 4f || left.magnitude > 5f || right.magnitude > 5f) {
                    rec.HasRig = false;
                    return;
                }

                rec.RigHead = head;
                rec.RigLeft = left;
                rec.RigRight = right;
                rec.RigHeadRot = tracked[0].rotation;
                rec.RigAt = now;
                rec.HasRig = true;
                return;
            }
            // No player with this small ID means no rig.
            rec.HasRig = false;
        }
        catch (Exception e) {
            rec.HasRig = false;
            DebugLog.Error("RigReader.Update", e);
        }
    }
}
