using System;
using System.Collections.Generic;

namespace GhostBuster;

// One history entry

internal sealed class HistoryEntry
{
    public string Key, GhostId, PlatformId, Name, Tool;
    public int Times, Lobby;
    public HistoryState State;
    public float Since, TotalSeconds;
    public DateTime FirstAt, LastAt;
    /// <summary>
    /// Starts empty rather than null, so names can be added without a check.
    /// </summary>
    public List<string> Names = new();  // other names seen for the same ghost
}
