// Stand-in for the game's lobby: EvilCore's EOSLobbyManager, EpicTransport's EOSSDKComponent and
// the Epic Online Services lobby interface, kept in memory. What a member writes into its
// attributes is what a later read of the lobby returns; the stand-in game's `lobby` command joins
// a lobby and adds other players.
using System;
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using UnityEngine;

namespace Epic.OnlineServices
{
    public enum Result { Success = 0, NotFound = 13, InvalidParameters = 2 }

    public sealed class Utf8String
    {
        private readonly string _s;
        private Utf8String(string s) { _s = s; }
        public static implicit operator Utf8String(string s) => s == null ? null : new Utf8String(s);
        public static explicit operator string(Utf8String u) => u?._s;
        public override string ToString() => _s;
    }

    public sealed class ProductUserId
    {
        private readonly string _id;
        internal ProductUserId(string id) { _id = id; }
        public override string ToString() => _id;
    }
}

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyAttributeVisibility { Public = 0, Private = 1 }

    /// <summary>
    /// Only a string value exists here, while the EOS SDK's AttributeDataValue can also hold a
    /// boolean, a 64-bit integer or a double.
    /// </summary>
    public struct AttributeDataValue { public Utf8String AsUtf8 { get; set; } }
    public struct AttributeData { public Utf8String Key { get; set; } public AttributeDataValue Value { get; set; } }
    public struct Attribute { public AttributeData? Data { get; set; } public LobbyAttributeVisibility Visibility { get; set; } }

    public struct UpdateLobbyModificationOptions { public ProductUserId LocalUserId { get; set; } public Utf8String LobbyId { get; set; } }
    public struct LobbyModificationAddMemberAttributeOptions { public AttributeData? Attribute { get; set; } public LobbyAttributeVisibility Visibility { get; set; } }
    public struct UpdateLobbyOptions { public LobbyModification LobbyModificationHandle { get; set; } }
    public struct UpdateLobbyCallbackInfo { public Result ResultCode { get; set; } public object ClientData { get; set; } public Utf8String LobbyId { get; set; } }
    public delegate void OnUpdateLobbyCallback(ref UpdateLobbyCallbackInfo data);
    public struct CopyLobbyDetailsHandleOptions { public Utf8String LobbyId { get; set; } public ProductUserId LocalUserId { get; set; } }
    public struct LobbyDetailsCopyAttributeByKeyOptions { public Utf8String AttrKey { get; set; } }
    public struct LobbyDetailsGetMemberCountOptions { }
    public struct LobbyDetailsGetMemberByIndexOptions { public uint MemberIndex { get; set; } }
    public struct LobbyDetailsCopyMemberAttributeByKeyOptions { public ProductUserId TargetUserId { get; set; } public Utf8String AttrKey { get; set; } }

    /// <summary>One lobby as the service keeps it.</summary>
    internal sealed class LobbyState
    {
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public readonly List<(ProductUserId Id, Dictionary<string, string> Attributes)> Members = new List<(ProductUserId, Dictionary<string, string>)>();
    }

    public sealed class LobbyInterface
    {
        internal static readonly Dictionary<string, LobbyState> Lobbies = new Dictionary<string, LobbyState>();

        public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification handle)
        {
            handle = null;
            if (!Lobbies.TryGetValue((string)options.LobbyId ?? "", out LobbyState lobby)) return Result.NotFound;
            handle = new LobbyModification { Lobby = lobby, User = options.LocalUserId };
            return Result.Success;
        }

        /// <summary>
        /// The EOS SDK reports the result later, from the platform tick; here the attributes change
        /// and completionDelegate runs before UpdateLobby returns, and the callback's LobbyId stays
        /// null.
        /// </summary>
        public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            LobbyModification mod = options.LobbyModificationHandle;
            var member = mod.Lobby.Members.FirstOrDefault(m => m.Id == mod.User);
            Result r = member.Attributes == null ? Result.NotFound : Result.Success;
            if (r == Result.Success) foreach (var kv in mod.Changes) member.Attributes[kv.Key] = kv.Value;
            var info = new UpdateLobbyCallbackInfo { ResultCode = r, ClientData = clientData };
            completionDelegate?.Invoke(ref info);
        }

        public Result CopyLobbyDetailsHandle(ref CopyLobbyDetailsHandleOptions options, out LobbyDetails handle)
        {
            handle = null;
            if (!Lobbies.TryGetValue((string)options.LobbyId ?? "", out LobbyState lobby)) return Result.NotFound;
            handle = new LobbyDetails { Lobby = lobby };
            return Result.Success;
        }
    }

    public sealed class LobbyModification
    {
        internal LobbyState Lobby;
        internal ProductUserId User;
        internal readonly Dictionary<string, string> Changes = new Dictionary<string, string>();

        /// <summary>
        /// options.Visibility is ignored, so a Private attribute reads back through LobbyDetails
        /// just as a Public one does, unlike in the EOS SDK.
        /// </summary>
        public Result AddMemberAttribute(ref LobbyModificationAddMemberAttributeOptions options)
        {
            if (options.Attribute == null) return Result.InvalidParameters;
            AttributeData a = options.Attribute.Value;
            Changes[(string)a.Key] = (string)a.Value.AsUtf8 ?? "";
            return Result.Success;
        }

        /// <summary>
        /// This does nothing here, while the EOS SDK frees the modification handle, which must not
        /// be used afterwards.
        /// </summary>
        public void Release() { }
    }

    public sealed class LobbyDetails
    {
        internal LobbyState Lobby;

        private static Attribute? Make(Dictionary<string, string> from, Utf8String key) =>
            from.TryGetValue((string)key ?? "", out string v)
                ? new Attribute { Data = new AttributeData { Key = key, Value = new AttributeDataValue { AsUtf8 = v } } }
                : (Attribute?)null;

        public Result CopyAttributeByKey(ref LobbyDetailsCopyAttributeByKeyOptions options, out Attribute? attribute)
        {
            attribute = Make(Lobby.Attributes, options.AttrKey);
            return attribute == null ? Result.NotFound : Result.Success;
        }

        public uint GetMemberCount(ref LobbyDetailsGetMemberCountOptions options) => (uint)Lobby.Members.Count;

        public ProductUserId GetMemberByIndex(ref LobbyDetailsGetMemberByIndexOptions options) =>
            options.MemberIndex < Lobby.Members.Count ? Lobby.Members[(int)options.MemberIndex].Id : null;

        public Result CopyMemberAttributeByKey(ref LobbyDetailsCopyMemberAttributeByKeyOptions options, out Attribute? attribute)
        {
            ProductUserId who = options.TargetUserId;
            var member = Lobby.Members.FirstOrDefault(m => m.Id == who);
            attribute = member.Attributes == null ? null : Make(member.Attributes, options.AttrKey);
            return attribute == null ? Result.NotFound : Result.Success;
        }

        /// <summary>
        /// This does nothing here, while the EOS SDK frees the details handle.
        /// </summary>
        public void Release() { }
    }
}

namespace EpicTransport
{
    /// <summary>
    /// Unlike EpicTransport's component, this one neither starts nor ticks the EOS platform and
    /// logs no one in; it only hands out one shared in-memory LobbyInterface, and
    /// LocalUserProductId is whatever the last lobby join set.
    /// </summary>
    public class EOSSDKComponent : MonoBehaviour
    {
        private static readonly LobbyInterface Lobby = new LobbyInterface();
        public static ProductUserId LocalUserProductId { get; internal set; }
        public static LobbyInterface GetLobbyInterface() => Lobby;
    }
}

namespace EvilCore.Networking
{
    public interface IEOSLobbyManager
    {
        string CurrentLobbyId { get; }
    }

    /// <summary>The game's lobby: which lobby you are in and whether you own it.</summary>
    public class EOSLobbyManager : MonoBehaviour, IEOSLobbyManager
    {
        private string _lobby;
        public bool IsInLobby => _lobby != null;
        public bool IsOwner { get; private set; }
        string IEOSLobbyManager.CurrentLobbyId => _lobby;

        /// <summary>Joins (or hosts) a lobby as this game's player; `name` is the player's display name.</summary>
        internal void Join(string lobbyId, string me, string name, bool host)
        {
            if (!LobbyInterface.Lobbies.TryGetValue(lobbyId, out LobbyState lobby))
                LobbyInterface.Lobbies[lobbyId] = lobby = new LobbyState();
            EpicTransport.EOSSDKComponent.LocalUserProductId = AddMember(lobby, me, name);
            if (host) lobby.Attributes["host_puid"] = me;
            _lobby = lobbyId;
            IsOwner = host;
        }

        /// <summary>Another player in the lobby, with the member attributes they share.</summary>
        internal static void AddPlayer(string lobbyId, string puid, string name, Dictionary<string, string> attributes)
        {
            LobbyState lobby = LobbyInterface.Lobbies[lobbyId];
            AddMember(lobby, puid, name);
            foreach (var kv in attributes) lobby.Members.Last().Attributes[kv.Key] = kv.Value;
        }

        internal static IEnumerable<(string Id, Dictionary<string, string> Attributes)> Members(string lobbyId) =>
            LobbyInterface.Lobbies[lobbyId].Members.Select(m => (m.Id.ToString(), m.Attributes));

        private static ProductUserId AddMember(LobbyState lobby, string puid, string name)
        {
            var id = new ProductUserId(puid);
            lobby.Members.Add((id, new Dictionary<string, string> { ["display_name"] = name }));
            return id;
        }

        internal void Leave()
        {
            if (_lobby != null) LobbyInterface.Lobbies.Remove(_lobby);
            _lobby = null;
            IsOwner = false;
            EpicTransport.EOSSDKComponent.LocalUserProductId = null;
        }
    }
}
