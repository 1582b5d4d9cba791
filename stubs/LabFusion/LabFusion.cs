// Stand-in for LabFusion, the game's multiplayer mod (lobbies, players, their poses and metadata,
// networked props), and for the game's MarrowEntity. There is no network: the stand-in host fills
// these lists as a lobby would. Only the members that GhostBuster and the host call.
using System;
using System.Collections.Generic;
using LabFusion.SDK.Metadata;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
    }
}

namespace LabFusion.SDK.Metadata
{
    public sealed class NetworkMetadata
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public bool TryGetMetadata(string key, out string value) => _values.TryGetValue(key, out value);
        public void TrySetMetadata(string key, string value) => _values[key] = value;
        public bool TryRemoveMetadata(string key) => _values.Remove(key);
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerMetadata
    {
        public NetworkMetadata Metadata { get; } = new NetworkMetadata();
    }

    public sealed class PlayerID
    {
        public PlayerID(byte smallId, ulong platformId, bool isMe)
        {
            SmallID = smallId;
            PlatformID = platformId;
            IsMe = isMe;
        }

        public byte SmallID { get; }
        /// <summary>The account id on the platform; 0 until it has arrived.</summary>
        public ulong PlatformID { get; }
        public bool IsMe { get; }
        public bool IsValid => true;
        public PlayerMetadata Metadata { get; } = new PlayerMetadata();
    }

    public static class PlayerIDManager
    {
        /// <summary>Every id in the lobby, with or without a body.</summary>
        public static List<PlayerID> PlayerIDs { get; } = new List<PlayerID>();
    }

    public static class LocalPlayer
    {
        public static void TeleportToPosition(Vector3 position)
        {
            BoneLib.Player.Head.position = position;
            Console.WriteLine("[teleport] local player to " + position);
        }
    }
}

namespace LabFusion.Entities
{
    using LabFusion.Player;

    public sealed class BodyPose
    {
        public Vector3 Position { get; set; }
    }

    public sealed class RigPose
    {
        public BodyPose PelvisPose { get; } = new BodyPose();
    }

    public sealed class RigSkeleton
    {
        public Rigidbody PhysicsPelvis { get; set; }
        /// <summary>Head, left hand, right hand.</summary>
        public Transform[] TrackedPoints { get; set; }
    }

    public sealed class RigNameTag
    {
        public string Username { get; set; }
        public Color Color { get; set; } = Color.white;
    }

    public sealed class NetworkPlayer
    {
        private readonly RigNameTag _nametag;

        public NetworkPlayer(PlayerID playerId, string username, RigNameTag nametag)
        {
            PlayerID = playerId;
            Username = username;
            _nametag = nametag;
        }

        public static List<NetworkPlayer> Players { get; } = new List<NetworkPlayer>();

        public PlayerID PlayerID { get; }
        public string Username { get; set; }
        public bool HasRig => RigSkeleton != null;
        public RigPose RigPose { get; } = new RigPose();
        public RigSkeleton RigSkeleton { get; set; }
    }

    public interface IMarrowEntityExtender
    {
        Il2CppSLZ.Marrow.Interaction.MarrowEntity MarrowEntity { get; }
    }

    public sealed class MarrowEntityExtender : IMarrowEntityExtender
    {
        public MarrowEntityExtender(Il2CppSLZ.Marrow.Interaction.MarrowEntity entity) { MarrowEntity = entity; }

        public Il2CppSLZ.Marrow.Interaction.MarrowEntity MarrowEntity { get; }
    }

    public sealed class NetworkEntity
    {
        private readonly List<object> _extenders = new List<object>();

        public PlayerID OwnerID { get; set; }
        public bool HasOwner => OwnerID != null;

        public void ConnectExtender(object extender) => _extenders.Add(extender);

        public T GetExtender<T>() where T : class
        {
            foreach (var e in _extenders)
                if (e is T t) return t;
            return null;
        }
    }

    public sealed class EntityIDList<TEntity>
    {
        public Dictionary<ushort, TEntity> IDEntityLookup { get; } = new Dictionary<ushort, TEntity>();
    }

    public sealed class EntityIDManager<TEntity>
    {
        public EntityIDList<TEntity> RegisteredEntities { get; } = new EntityIDList<TEntity>();
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager<NetworkEntity> IDManager { get; } = new EntityIDManager<NetworkEntity>();
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    /// <summary>The game's physical entity (a prop or a body).</summary>
    public sealed class MarrowEntity : Component { }
}
