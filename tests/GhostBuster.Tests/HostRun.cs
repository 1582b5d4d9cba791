using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GhostBuster.Tests;

/// <summary>
/// Runs the stand-in host (and so the mod, started as the loader starts it) in a fresh process with
/// its own working folder, feeds it a command script and keeps what it printed.
/// </summary>
public sealed class HostRun : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ghostbuster-tests", Guid.NewGuid().ToString("N"));

    public HostRun() => Directory.CreateDirectory(Data);

    public string Data => Path.Combine(Dir, "UserData", "GhostBuster");
    public string Prefs => Path.Combine(Dir, "UserData", "MelonPreferences.cfg");

    /// <summary>Runs a session; each call is a restart of the game. Returns what this session printed.</summary>
    public string Play(params string[] commands)
    {
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(string.Join("\n", commands) + "\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000), "the host did not end");
        return output;
    }

    public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Data, name));

    /// <summary>The lines that start with the prefix, e.g. "[notification".</summary>
    public string[] Lines(string output, string prefix) =>
        output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();

    /// <summary>What was printed after the last echo of the command.</summary>
    public static string After(string output, string command) =>
        output.Substring(output.LastIndexOf("> " + command + "\n", StringComparison.Ordinal) + command.Length + 3);

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
