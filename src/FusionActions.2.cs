using System;
using LabFusion.Player;
using UnityEngine;

namespace GhostBuster;

internal static class FusionActions
{
    // stand slightly above the target and let physics carry us down
    internal static bool TeleportTo(Vector3 position)
    {
        // Any exception is reported only as false.
        try
        {

            LocalPlayer.TeleportToPosition(position + new Vector3(0f, 0.5f, 0f));
            return true;

        }
        catch (Exception) { return false; }
    }
}
