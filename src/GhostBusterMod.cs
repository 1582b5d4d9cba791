/*
 * Hooks into MelonLoader and uses OnUpdate as a scheduler that compares Time.realtimeSinceStartup
 * against per-task due times: menu building, LabFusion detection, scanning, position estimates,
 * name tags, rig reading, markers and radar pings. Every call that reaches LabFusion goes through
 * a non-inlined Safe* wrapper, so its failures are logged instead of breaking the frame. An API
 * mismatch disables detection for the rest of the session. A test ghost record with id 250 can be
 * spawned and animated locally to exercise the markers and rig outline without other players.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

#pragma warning disable CA1416

[assembly: MelonInfo(typeof(GhostBuster.GhostBusterMod), "GhostBuster", GhostBuster.GhostBusterMod.Version, "GhostBuster")]

namespace GhostBuster;

/// <summary>
/// Searches Fusion lobbies for people who are NOT rendering for you (GhostMode in WristHub
/// and similar invisibility), keeps a local record of them and shows a local marker where
/// they are estimated to be.
/// </summary>
public sealed class GhostBusterMod : MelonMod
{
    /// <summary>
    /// Must stay a const because the MelonInfo assembly attribute reads it.
    /// </summary>
    internal const string Version = "1.4.0";

    /// <summary>
    /// Set in OnInitializeMelon. Log dereferences it, so using Log before initialization throws.
    /// </summary>
    internal static GhostBusterMod Instance;
    internal static MelonLogger.Instance Log => Instance.LoggerInstance;

    private const float ScanInterval = 0.2f;        // 5 Hz
    private const float EstimateInterval = 0.5f;    // entity estimate cadence
    private const byte TestPlayerId = 250;
    private const string TestPlayerName = "TestGhost";
    /// <summary>
    /// The test ghost lives for 600 seconds, which is ten minutes.
    /// </summary>
    private const float TestSeconds = 600f;
    /// <summary>
    /// Due times for the periodic tasks. They start at 0, so each task runs on the first eligible
    /// frame.
    /// </summary>
    private float _nextScan;
    private float _nextEstimate;
    private float _nextRadar;
    private float _nextMenuTry;
    private float _nextFusionCheck;
    private float _nextTags;
    private float _summaryAt;
    private int _lastLobby;
    private bool _lastInServer;
    /// <summary>
    /// Caps menu attempts at 120 tries, two seconds apart, which is about four minutes in total.
    /// </summary>
    private int _menuTries;
    /// <summary>
    /// Once set, it is never cleared, so scanning, estimates, name tags and rig reading stay off
    /// until restart.
    /// </summary>
    private bool _fusionBroken;
    private bool _scanRequested;

    public override void OnInitializeMelon()
    {
        Instance = this;
        Settings.Init();
        // DebugLog is set up before GhostBook and the others because GhostBook.Init already logs
        // through it.
        DebugLog.Init();
        GhostBook.Init();   // permanent archive of confirmed-hidden IDs
        GhostHistory.Init();
        Alerts.Init();
        LoggerInstance.Msg("GhostBuster loaded. Watching for GhostMode / WristHub invisibility. Saved ghosts: " + GhostBook.Count);
        DebugLog.Info("Mod initialized. Saved ghosts: " + GhostBook.Count + " | settings: " + Settings.Describe());
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        DebugLog.Info("Scene initialized: " + sceneName + " (" + buildIndex + ")");
        GhostState.SceneChangedAt = Time.realtimeSinceStartup;
        // Retry building the menu right away after a scene load.
        if (!GhostMenu.Built)
            _nextMenuTry = 0f;
    }

    public override void OnUpdate()
    {
        float now = Time.realtimeSinceStartup;

        // Keep trying to build the menu even when disabled, so it is there once turned on.
        if (!GhostMenu.Built && _menuTries < 120 && now >= _nextMenuTry)
        {
            _menuTries++;
            _nextMenuTry = now + 2f;
            GhostMenu.TryBuild();
        }

        // Re-check for Fusion while it is not ready yet (it loads after us).
        if (!GhostState.FusionPresent && now >= _nextFusionCheck)
        {
            _nextFusionCheck = now + 5f;
            GhostState.FusionPresent = IsFusionLoaded();
            if (GhostState.FusionPresent)
                LogFusionReport("LabFusion found");
        }

        if (Settings.Enabled.Value && GhostState.FusionPresent && !_fusionBroken)
        {
            if (_scanRequested || now >= _nextScan)
            {
                _scanRequested = false;
                // The due time is reset on a requested scan too, so a request does not cause a
                // second scan in the same interval.
                _nextScan = now + ScanInterval;
                SafeScan(now);
            }
            if (Settings.EntityEstimate.Value && now >= _nextEstimate)
            {
                _nextEstimate = now + EstimateInterval;
                SafeEstimate(now);
            }
            // Name tags are updated whether GhostBuster is on or off.
            if (now >= _nextTags)
            {
                _nextTags = now + 0.5f;
                SafeNameTags();
            }
        }
        else if (!Settings.Enabled.Value)
        {
            // Runs on every frame while the mod is disabled.
            Beacons.HideAll();
            if (GhostState.FusionPresent && !_fusionBroken && now >= _nextTags)
            {
                _nextTags = now + 0.5f;
                SafeNameTags();
            }
        }

        if (GhostState.InServer != _lastInServer)
        {
            _lastInServer = GhostState.InServer;
            DebugLog.Info(GhostState.InServer ? "JOINED a Fusion lobby (#" + GhostState.LobbyIndex + ")" : "LEFT the Fusion lobby");
        }
        if (GhostState.LobbyIndex != _lastLobby)
        {
            _lastLobby = GhostState.LobbyIndex;
            // Each change of lobby index pushes the summary back. Example: joining at 10 s and
            // switching at 13 s moves the summary from 16 s to 19 s.
            _summaryAt = now + 6f;  // let the join settle, then report once
        }
        // Zero means no summary is pending.
        if (_summaryAt > 0f && now >= _summaryAt)
        {
            _summaryAt = 0f;
            if (Settings.JoinSummary.Value && Settings.Enabled.Value && GhostState.InServer)
                Alerts.JoinSummary();
        }

        // The test ghost only expires here while LabFusion is absent. Once it is past its expiry
        // time, AnimateTest stops moving it in every case.
        if (!GhostState.FusionPresent)
            ExpireTest(now);

        if (Settings.RigEnabled.Value && Settings.Enabled.Value && GhostState.FusionPresent && !_fusionBroken)
            SafeRig(now);
        // Runs before Beacons.Update and Rigs.Tick so they see this frame's test position.
        AnimateTest(now);       // drives the test ghost's fake rig

        Beacons.Update(now);    // updates the markers
        Rigs.Tick(now);         // updates the rigs

        // Periodic radar ping.
        float radarEvery = Settings.RadarSeconds.Value;
        // Values below one second turn the radar off.
        if (radarEvery >= 1f && now >= _nextRadar)
        {
            _nextRadar = now + radarEvery;
            if (GhostState.HiddenCount() > 0)
                Alerts.RadarPing();
        }

        GhostMenu.Tick(now);    // keeps the menu's displays in sync while open
    }

    /// <summary>
    /// Non-inlined wrappers keep the calls into LabFusion code inside their own try blocks, so a
    /// type or member that fails to load is caught here instead of escaping from OnUpdate.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SafeScan(float now)
    {
        try
        {
            GhostDetector.Scan(now);
        }
        catch (Exception ex) when (ex is TypeLoadException || ex is MissingMethodException || ex is MissingFieldException
                                   || ex is System.IO.FileNotFoundException || ex is TypeInitializationException)
        {
            // These exception types mean LabFusion's API does not match. Any other error only logs
            // a warning, and scanning retries at the next 0.2-second tick.
            _fusionBroken = true;
            LoggerInstance.Error("LabFusion API mismatch - detection disabled: " + ex.GetType().Name + ": " + ex.Message);
            DebugLog.Error("Scan (LabFusion API mismatch - detection disabled)", ex);
        }
        catch (Exception ex)
        {
            LoggerInstance.Warning("Scan error: " + ex.GetType().Name + ": " + ex.Message);
            DebugLog.Error("Scan", ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SafeEstimate(float now)
    {
        try
        {
            // Test records are skipped because AnimateTest drives their estimate and rig instead.
            foreach (var r in GhostState.Records.Values)
                if (r.Hidden && !r.Friend && !r.IsTest)
                    EntityEstimator.Update(r, now);
        }
        catch (Exception ex)
        {
            DebugLog.Error("Estimate", ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SafeNameTags()
    {
        try { NameTags.Update(); }
        catch (Exception ex) { DebugLog.Error("NameTags", ex); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SafeRig(float now)
    {
        try
        {
            foreach (var r in GhostState.Records.Values)
                if (r.Hidden && !r.Friend && !r.IsTest)
                    RigReader.Update(r, now);
        }
        catch (Exception ex)
        {
            DebugLog.Error("Rig", ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TeleportSafe(Vector3 pos)
    {
        try { return FusionActions.TeleportTo(pos); }
        catch (Exception ex) { DebugLog.Error("Teleport", ex); return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string FusionReportSafe()
    {
        try { return FusionInfo.Report(); }
        catch (Exception ex) { DebugLog.Error("FusionInfo", ex); return "  (self-check failed: " + ex.GetType().Name + ")\r\n"; }
    }

    private static void LogFusionReport(string title)
    {
        DebugLog.Info(title + ". Self-check:\r\n" + FusionReportSafe().TrimEnd());
    }

    /// <summary>Full dump for bug reports: tap it, then send /UserData/GhostBuster/debug.log.</summary>
    internal static void WriteSnapshot()
    {
        DebugLog.Snapshot(GhostState.FusionPresent ? FusionReportSafe() : "  LabFusion is not loaded.\r\n");
        Alerts.Toast("Debug snapshot", "Written to UserData\\GhostBuster\\debug.log. Send me that file if something is wrong.", NotificationType.Success, 5f);
    }

    /// <summary>Puts "where saved files live" on screen so nobody has to hunt for it. Tap-repeatable.</summary>
    internal static void ShowDataFolder()
    {
        string d = DebugLog.DataDir ?? "(could not be created)";
        Alerts.Toast("Data folder", d, NotificationType.Information, 8f);
        Log.Msg("Data folder: " + d);
    }

    private static bool IsFusionLoaded()
    {
        // Looks at already-loaded assembly names only, so LabFusion is never loaded from here.
        var asms = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asms.Length; i++)
            if (asms[i].GetName().Name == "LabFusion") return true;
        return false;
    }

    internal static void RequestScan()
    {
        // Before initialization, only the toast appears.
        if (Instance != null) Instance._scanRequested = true;
        Alerts.Toast("GhostBuster", "Scanning...", NotificationType.Information, 1.5f);
    }

    /// <summary>"Show me them": teleport next to a hidden player using the best known
    /// marker position.</summary>
    internal static void GoToMarker(byte id)
    {
        var r = GhostState.Get(id);
        // A successful teleport shows no toast. Only the failure paths report back.
        if (r == null || !GhostState.TryGetBestMarker(r, out Vector3 spot, out string from))
        {
            Alerts.Toast("GhostBuster", "No marker position for that player yet.", NotificationType.Information, 2.5f);
            return;
        }
        // A test ghost never teleports because its position is not a real player.
        if (r.IsTest || !GhostState.FusionPresent || !TeleportSafe(spot))
        {
            Alerts.Toast("GhostBuster", "Could not teleport (" + from + " position).", NotificationType.Warning, 2.5f);
        }
    }

    // ---- test ghost (works solo, no other Fusion players needed) ----

    internal static void SpawnTestGhost()
    {
        // Start from a clean slate so the test is predictable.
        if (GhostState.Get(TestPlayerId) != null)
            GhostState.RemoveRecord(TestPlayerId);

        Transform head = null;
        // The player's head may not be available yet, so any exception falls back to a point near
        // the world origin.
        try { head = Player.Head; }
        catch (Exception) { }

        Vector3 ahead = (head != null)
            ? head.position + head.forward * 6f
            : new Vector3(0f, 1f, 0f);
        // Example: with the head at height 1.7, the test ghost is placed 6 m ahead at height 0.7.
        ahead.y = (head != null) ? head.position.y - 1f : 0f; // roughly on a floor

        float now = Time.realtimeSinceStartup;
        var r = new GhostRecord
        {
            Id = TestPlayerId,
            Name = TestPlayerName,
            IsTest = true,
            TestExpiresAt = now + TestSeconds,
            PoseSpoof = true,           // looks spoofed: exercises the whole pose UI too
            Hidden = true,
            HiddenSince = now,
            HasLastSeen = true,
            LastSeen = ahead,
            LastSeenAt = now,
            GhostId = "GB-T0-250",
            // animation + estimate
            TestCenter = ahead - new Vector3(2.5f, 0f, 0f),
            TestStart = now,
            HasEstimate = true,
            EstimateLive = true,        // lets the rig outline be drawn solid at the estimate
            Estimate = ahead,
            EstimateAt = now,
            // estimated body/rig with a waving hand, so the rig outline shows it
            HasRig = true,
            RigHead = new Vector3(0f, 0.7f, 0f),
            RigLeft = new Vector3(-0.3f, 0.1f, 0.35f),
            RigRight = new Vector3(0.3f, 0.1f, 0.35f),
            RigHeadRot = Quaternion.identity,
            RigAt = now,
        };
        // The record is inserted directly, then raised as vanished, so alerts react as they would
        // to a real player going hidden.
        GhostState.Records[TestPlayerId] = r;
        GhostState.RaiseVanished(r);
    }

    internal static void StopTestGhost()
    {
        // Only a record flagged IsTest is removed, so a real player record under id 250 is never
        // removed here.
        var r = GhostState.Get(TestPlayerId);
        if (r != null && r.IsTest)
        {
            GhostState.RemoveRecord(TestPlayerId);
            Alerts.Toast("GhostBuster", "Test ghost stopped.", NotificationType.Information, 2f);
        }
        else
        {
            Alerts.Toast("GhostBuster", "No test ghost is running.", NotificationType.Information, 2f);
        }
    }

    private static void ExpireTest(float now)
    {
        var r = GhostState.Get(TestPlayerId);
        if (r != null && r.IsTest && now >= r.TestExpiresAt)
            GhostState.RemoveRecord(TestPlayerId);
    }

    /// <summary>Orbits the test ghost and waves one hand on a sine wave, so the beacon and
    /// the rig outline animate. Runs BEFORE Beacons.Update.</summary>
    private static void AnimateTest(float now)
    {
        var r = GhostState.Get(TestPlayerId);
        if (r == null || !r.IsTest || now >= r.TestExpiresAt)
            return;

        // The angle grows by 0.7 rad/s, so one full orbit takes about 9 seconds.
        float a = (now - r.TestStart) * 0.7f;
        r.Estimate = r.TestCenter + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.5f;
        r.HasEstimate = true;
        r.EstimateLive = true;
        r.EstimateAt = now;

        r.HasRig = true;
        r.RigAt = now; // kept fresh or the beacon would treat it as stale
        // The right hand's height swings between -0.1 and 0.6, with a period of about 1.6 seconds.
        r.RigRight = new Vector3(0.3f, 0.25f + 0.35f * Mathf.Sin(now * 4f), 0.3f);

        // slowly turn the head around (waist-local space)
        var fwd = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
        r.RigHeadRot = Quaternion.LookRotation(fwd, Vector3.up);
    }
}
