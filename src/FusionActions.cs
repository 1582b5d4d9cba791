/*
 * Wraps LabFusion's local teleport. The target is raised before teleporting, and any exception
 * becomes a false return so the caller can report failure.
 */
using System;

using LabFusion.Player;

using UnityEngine;

namespace GhostBuster;

// The only action this mod performs is teleporting the LOCAL player.
internal static class FusionActions
{
    internal static bool TeleportTo(Vector3 position)
    {
        try
        {
            // half a metre above the reported spot
            LocalPlayer.TeleportToPosition(position + new Vector3(0f, 0.5f, 0f));
            return true;
        }
        catch (Exception) { return false; }
    }
}
