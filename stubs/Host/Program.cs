// Stand-in host: plays the mod loader's and the game's part so GhostBuster can run here. It loads the
// mod from its MelonInfo, runs its frames, and takes commands from standard input, one a line, that
// stand for what the game and a Fusion lobby would do (README.md lists them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

internal static class Program
{
    private const float FrameSeconds = 0.05f;   // 20 frames a second
    private const string TagKey = "WristHub.Invisibility";

    private sealed class Remote
    {
        public PlayerID Id;
        public NetworkPlayer Body;
        public RigNameTag Tag;
    }

    private static readonly Dictionary<byte, Remote> Remotes = new Dictionary<byte, Remote>();
    private static readonly HashSet<GameObject> Own = new HashSet<GameObject>();
    private static readonly PlayerID Me = new PlayerID(0, 1, true);
    private static MelonMod _mod;
    private static Transform _head;
    private static int _level = 1;

    private static int Main()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        _head = Make("LocalPlayerHead", new Vector3(0f, 1.6f, 0f)).transform;
        BoneLib.Player.Head = _head;
        NetworkInfo.HasServer = false;  // LabFusion is loaded beside the mod, as in the game

        var asm = Assembly.Load(new AssemblyName("GhostBuster"));
        var info = asm.GetCustomAttribute<MelonInfoAttribute>();
        Console.WriteLine("[host] loading " + info.Name + " " + info.Version);
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        _mod.OnInitializeMelon();
        MelonPreferences.Save();
        _mod.OnSceneWasInitialized(_level, "Level " + _level);
        Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w[0] == "quit") break;
            try { Run(w); }
            catch (Exception e)
            {
                Console.WriteLine("[host] cannot do '" + line + "': " + e.Message + " (see README.md for the commands)");
            }
        }
        MelonPreferences.Save();
        return 0;
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "lobby": Lobby(w[1] == "open"); break;
            case "join": Join(Byte(w[1]), w[2], w.Length > 3 ? ulong.Parse(w[3]) : 0); break;
            case "nobody": NoBody(Byte(w[1]), w.Length > 2 ? ulong.Parse(w[2]) : 0); break;
            case "leave": Leave(Byte(w[1])); break;
            case "unrig": Unrig(Remotes[Byte(w[1])].Body); break;
            case "rename": Remotes[Byte(w[1])].Body.Username = Remotes[Byte(w[1])].Tag.Username = string.Join(" ", w.Skip(2)); break;
            case "pelvis": Pelvis(Remotes[Byte(w[1])], Vec(w, 2)); break;
            case "tag": Tag(Remotes[Byte(w[1])].Id, string.Join(" ", w.Skip(2))); break;
            case "prop": Prop(ushort.Parse(w[1]), Byte(w[2]), Vec(w, 3)); break;
            case "head": _head.position = Vec(w, 1); break;
            case "turn": Turn(Num(w[1])); break;
            case "level": _level++; _mod.OnSceneWasInitialized(_level, string.Join(" ", w.Skip(1))); break;
            case "wait": for (int i = (int)Math.Round(Num(w[1]) / FrameSeconds); i > 0; i--) Frame(); return;
            case "menu": ShowPage(); break;
            case "open": Menu.OpenPage(((PageLinkElement)Find(w)).LinkedPage); ShowPage(); break;
            case "back": Menu.OpenPage(Menu.CurrentPage.Parent ?? Page.Root); ShowPage(); break;
            case "press": ((FunctionElement)Find(w)).OnElementSelected(); break;
            case "flip": var b = (BoolElement)Find(w); b.SetValue(!b.Value); break;
            case "set": ((FloatElement)Find(w.Take(w.Length - 1).ToArray())).SetValue(Num(w[w.Length - 1])); break;
            case "world": ShowWorld(); break;
            case "tags": ShowTags(); break;
            default: Console.WriteLine("[host] unknown command '" + w[0] + "' (see README.md for the commands)"); return;
        }
        Frame();
    }

    private static void Frame()
    {
        Time.realtimeSinceStartup += FrameSeconds;
        _mod.OnUpdate();
    }

    // ---- the lobby ----

    private static void Lobby(bool open)
    {
        foreach (var id in Remotes.Keys.ToList()) Leave(id);
        NetworkPlayer.Players.Clear();
        PlayerIDManager.PlayerIDs.Clear();
        NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Clear();
        NetworkInfo.HasServer = open;
        if (!open) return;
        PlayerIDManager.PlayerIDs.Add(Me);
        NetworkPlayer.Players.Add(new NetworkPlayer(Me, "You", new RigNameTag { Username = "You" }));
    }

    private static void Join(byte id, string name, ulong platform)
    {
        var r = NoBody(id, platform);
        r.Tag = new RigNameTag { Username = name };
        r.Body = new NetworkPlayer(r.Id, name, r.Tag)
        {
            RigSkeleton = new RigSkeleton
            {
                PhysicsPelvis = Make("Pelvis " + id, Vector3.zero).AddComponent<Rigidbody>(),
                TrackedPoints = new[] { Make("Head " + id, Vector3.zero).transform, Make("LeftHand " + id, Vector3.zero).transform, Make("RightHand " + id, Vector3.zero).transform },
            },
        };
        NetworkPlayer.Players.Add(r.Body);
        Pelvis(r, _head.position + new Vector3(2f, -0.6f, 2f));
    }

    /// <summary>An id in the lobby with no body; a player who has one loses it.</summary>
    private static Remote NoBody(byte id, ulong platform)
    {
        if (!Remotes.TryGetValue(id, out var r))
        {
            r = Remotes[id] = new Remote { Id = new PlayerID(id, platform, false) };
            PlayerIDManager.PlayerIDs.Add(r.Id);
        }
        if (r.Body != null) DropBody(r);
        return r;
    }

    private static void Leave(byte id)
    {
        var r = Remotes[id];
        if (r.Body != null) DropBody(r);
        PlayerIDManager.PlayerIDs.Remove(r.Id);
        Remotes.Remove(id);
    }

    private static void DropBody(Remote r)
    {
        NetworkPlayer.Players.Remove(r.Body);
        if (r.Body.HasRig) Unrig(r.Body);
        r.Body = null;
    }

    /// <summary>The avatar rig goes; the network player stays, as while its avatar loads.</summary>
    private static void Unrig(NetworkPlayer body)
    {
        UnityEngine.Object.Destroy(body.RigSkeleton.PhysicsPelvis.gameObject);
        foreach (var t in body.RigSkeleton.TrackedPoints) UnityEngine.Object.Destroy(t.gameObject);
        body.RigSkeleton = null;
    }

    /// <summary>The network pose and the physical pelvis; head and hands follow at body-like offsets.</summary>
    private static void Pelvis(Remote r, Vector3 p)
    {
        r.Body.RigPose.PelvisPose.Position = p;
        var s = r.Body.RigSkeleton;
        s.PhysicsPelvis.position = p;
        s.TrackedPoints[0].position = p + new Vector3(0f, 0.65f, 0.05f);
        s.TrackedPoints[1].position = p + new Vector3(-0.3f, 0.2f, 0.25f);
        s.TrackedPoints[2].position = p + new Vector3(0.3f, 0.2f, 0.25f);
    }

    private static void Tag(PlayerID id, string text)
    {
        if (text.Length == 0) id.Metadata.Metadata.TryRemoveMetadata(TagKey);
        else id.Metadata.Metadata.TrySetMetadata(TagKey, text);
    }

    private static void Prop(ushort n, byte owner, Vector3 p)
    {
        var map = NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup;
        if (!map.TryGetValue(n, out var e))
        {
            e = map[n] = new NetworkEntity();
            e.ConnectExtender(new MarrowEntityExtender(Make("Prop " + n, p).AddComponent<MarrowEntity>()));
        }
        e.OwnerID = Remotes[owner].Id;
        e.GetExtender<IMarrowEntityExtender>().MarrowEntity.transform.position = p;
    }

    private static void Turn(float degrees)
    {
        Vector3 f = _head.forward;
        float yaw = MathF.Atan2(f.x, f.z) + degrees * MathF.PI / 180f;
        _head.rotation = Quaternion.LookRotation(new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw)), Vector3.up);
    }

    // ---- what a person sees ----

    private static Element Find(string[] w)
    {
        var list = Menu.CurrentPage.Elements;
        string what = string.Join(" ", w.Skip(1));
        if (int.TryParse(what, out int n)) return list[n - 1];
        return list.FirstOrDefault(e => e.ElementName.StartsWith(what, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("no element '" + what + "' on this page");
    }

    private static void ShowPage()
    {
        var names = new List<string>();
        for (var p = Menu.CurrentPage; p != null; p = p.Parent) names.Insert(0, p.Name);
        Console.WriteLine("[menu] == " + string.Join(" > ", names) + " ==");
        int i = 0;
        foreach (var e in Menu.CurrentPage.Elements)
        {
            string text = e switch
            {
                PageLinkElement _ => "> " + e.ElementName,
                BoolElement b => e.ElementName + ": " + (b.Value ? "on" : "off"),
                FloatElement f => e.ElementName + ": " + f.Value.ToString("0.##", CultureInfo.InvariantCulture)
                    + " (" + f.MinValue + " to " + f.MaxValue + ", step " + f.Increment + ")",
                _ => "[" + e.ElementName + "]",
            };
            Console.WriteLine("[menu] " + ++i + ". " + text);
        }
    }

    private static void ShowWorld()
    {
        foreach (var go in GameObject.All.ToList())
            if (go.transform.parent == null && !Own.Contains(go)) Show(go, "");
        Console.WriteLine("[world] local head at " + _head.position + " facing " + _head.forward);
    }

    private static void Show(GameObject go, string indent)
    {
        string text = "[world] " + indent + go.name + " at " + go.transform.position + " scale " + go.transform.localScale;
        if (go.GetComponent<LineRenderer>() is LineRenderer lr)
        {
            text += " line " + lr.startColor + " queue " + lr.sharedMaterial?.renderQueue + ":";
            for (int i = 0; i < lr.positionCount; i++) text += " " + lr.GetPosition(i);
        }
        else if (go.GetComponent<Renderer>() is Renderer r) text += " " + r.material.color;
        if (go.GetComponent<AudioSource>() is AudioSource a && a.lastClip != null)
            text += " last played " + a.lastClip.name + " at volume " + a.lastVolume.ToString("0.00");
        Console.WriteLine(text);
        foreach (var child in GameObject.All.Where(c => c.transform.parent == go.transform).ToList()) Show(child, indent + "  ");
    }

    private static void ShowTags()
    {
        foreach (var r in Remotes.Values.Where(r => r.Body != null))
            Console.WriteLine("[tag] " + r.Id.SmallID + " '" + r.Tag.Username + "' " + r.Tag.Color);
    }

    // ---- helpers ----

    private static GameObject Make(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        Own.Add(go);
        return go;
    }

    private static byte Byte(string s) => byte.Parse(s, CultureInfo.InvariantCulture);
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Vec(string[] w, int at) => new Vector3(Num(w[at]), Num(w[at + 1]), Num(w[at + 2]));
}
