using System;
using LabFusion.Entities;
using LabFusion.Player;
using UnityEngine;

namespace GhostBuster;

// Reads a player's rig: head and hand offsets from the physics pelvis, and the head rotation.
internal static class RigReader
{
    /// <summary>
    /// Finds the player by SmallID and stores head and hand offsets relative to the physics pelvis.
    /// Every failure path clears HasRig.
    /// </summary>
    internal static void Update(GhostRecord rec, float now)
    {
        try
        {

            foreach (NetworkPlayer np in NetworkPlayer.Players)
                {
                    if (np == null) continue;
                    PlayerID pid = np.PlayerID;
                    if (pid == null || pid.SmallID != rec.Id) continue;

                    if (!np.HasRig) { rec.HasRig = false; return; }

                    RigSkeleton sk = np.RigSkeleton;
                    if (sk == null) { rec.HasRig = false; return; }

                    Rigidbody pelvis = sk.PhysicsPelvis;
                    Transform[] tr = sk.TrackedPoints;       // [0 head, 1 left hand, 2 right hand]
                    if (pelvis == null || tr == null || tr.Length < 3
                        || tr[0] == null || tr[1] == null || tr[2] == null)
                    { rec.HasRig = false; return; }

                    Vector3 p = pelvis.position;
                    Vector3 o1 = tr[0].position - p;
                    Vector3 o2 = tr[1].position - p;
                    Vector3 o3 = tr[2].position - p;
                    // a legitimate offset is never metres away: gate hard, so a wrong layout yields no rig read
                    if (o1.magnitude > 4f || o2.magnitude > 5f || o3.magnitude > 5f)
                    { rec.HasRig = false; return; }

                    rec.RigHead = o1;
                    rec.RigLeft = o2;
                    rec.RigRight = o3;
                    rec.RigHeadRot = tr[0].rotation;
                    rec.RigAt = now;
                    rec.HasRig = true;
                    return;
                }
                // No player with this SmallID was found.
                rec.HasRig = false;
        }
        catch (Exception e)
        {
            rec.HasRig = false;   // a throw mid-read would otherwise freeze the clone
            DebugLog.Error("RigReader.Update", e);
        }
    }
}
