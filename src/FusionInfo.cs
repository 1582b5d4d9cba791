/*
 * Builds the 'gbdiag' text: the loaded LabFusion assembly's name and version, the bind reports of
 * GhostDetector, EntityEstimator and NameTags, and whether a server is active. The first and last
 * lines each catch their own exception and print only its type name.
 */
using System;
using System.Reflection;
using System.Text;

using LabFusion.Entities;
using LabFusion.Network;

namespace GhostBuster;

// One block for remote debugging: the output of 'gbdiag' shows which LabFusion
// assembly is loaded and which of the members we bind actually exist.
internal static class FusionInfo
{
    internal static string Report()
    {
        var sb = new StringBuilder();
        try
        {
            var asm = typeof(NetworkPlayer).Assembly.GetName();
            sb.AppendLine("  LabFusion assembly: " + asm.Name + " " + asm.Version);
        }
        catch (Exception e) { sb.AppendLine("  LabFusion assembly: error " + e.GetType().Name); }

        // Each bind report runs its class's Bind first, so the report is accurate even before any
        // scan.
        sb.Append(GhostDetector.BindReport());
        sb.Append(EntityEstimator.BindReport());
        sb.Append(NameTags.BindReport());
        try { sb.AppendLine("  NetworkInfo.HasServer: " + NetworkInfo.HasServer); }
        catch (Exception e) { sb.AppendLine("  NetworkInfo.HasServer: error " + e.GetType().Name); }
        return sb.ToString();
    }
}
