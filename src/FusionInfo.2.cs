/*
 * Builds a multi-line diagnostics text. It lists the name and version of the assembly that holds
 * NetworkPlayer, then the reflection binding report of each binder, then whether a server is
 * running. Each risky read is wrapped so that a failure becomes an "error <type>" line instead of
 * aborting the report.
 */
using System;
using System.Text;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace GhostBuster;

// Report of the LabFusion SDK surface the mod binds against.
internal static class FusionInfo
{
    internal static string Report()
    {
        StringBuilder sb = new();
        try
        {
            System.Reflection.AssemblyName an = typeof(NetworkPlayer).Assembly.GetName();
            sb.AppendLine("  LabFusion assembly: " + an.Name + " " + (an.Version?.ToString() ?? ""));
        }
        catch (Exception e) { sb.AppendLine("  LabFusion assembly: error " + e.GetType().Name); }

        // Each BindReport call also triggers that class's one-time Bind, so asking for this report
        // performs the bindings.
        sb.Append(GhostDetector.BindReport());
        sb.Append(EntityEstimator.BindReport());
        sb.Append(NameTags.BindReport());

        try { sb.AppendLine("  NetworkInfo.HasServer: " + NetworkInfo.HasServer); }
        catch (Exception e) { sb.AppendLine("  NetworkInfo.HasServer: error " + e.GetType().Name); }

        return sb.ToString();
    }
}
