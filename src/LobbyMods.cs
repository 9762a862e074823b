/*
 * Publishes the local player's enabled mods to the current lobby as member attributes and reads
 * every member's list back to compare with your own. Tick is the one entry point and is called
 * repeatedly with the catalog: it finds the lobby manager, calls Share when the lobby id or the
 * encoded text changes, and calls Read on a timer. Read rebuilds Players and then calls Announce,
 * which toasts each new difference once, using Told to skip repeats. Any exception in Tick stores
 * its message in Error and turns the check off for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using EvilCore.Networking;
using UnityEngine;

namespace NomadModManager
{
    /// <summary>
    /// Each player's mod list in the lobby, and telling you when another player
    /// does not have the same mods.  The mod list goes in four member attributes
    /// of 900 characters each.
    /// </summary>
    internal static class LobbyMods
    {
        /// <summary>
        /// One lobby member as last read; Mods is null when the member has no readable list, and
        /// Diff is set only for other members.
        /// </summary>
        public sealed class Player
        {
            public string Id = "";
            public string Name = "";
            public bool IsHost, IsMe;
            public List<SharedMod> Mods;
            public ModDiff Diff;
        }

        public static bool InLobby { get; private set; }
        public static bool IsHost { get; private set; }
        public static readonly List<Player> Players = new List<Player>();
        public static string Error { get; private set; }

        /// <summary>
        /// Key plus a chunk index gives the attribute keys nmm_mods0 to nmm_mods3, so 4 × 900 =
        /// 3600 characters is the longest text Encode may produce.
        /// </summary>
        const string Key = "nmm_mods";
        const int Chunk = 900;
        const int MaxChunks = 4;

        static EOSLobbyManager _mgr;
        /// <summary>
        /// Realtime deadlines before which the manager search (3 s), the member read (4 s) and the
        /// next share attempt (3 s) are skipped.
        /// </summary>
        static float _nextFind, _nextRead, _nextShare;
        /// <summary>
        /// The lobby id and text of the last submitted share; a mismatch with either causes a new
        /// share, and setting _sharedFor to null forces one.
        /// </summary>
        static string _sharedFor, _sharedText;
        /// <summary>
        /// Keys of differences already toasted, so a toast is not repeated on every read.
        /// </summary>
        static readonly HashSet<string> Told = new HashSet<string>();
        static bool _disabled;

        public static void Tick(ModCatalog cat)
        {
            if (_disabled) return;
            try
            {
                if (_mgr == null)
                {
                    if (Time.realtimeSinceStartup < _nextFind) return;
                    _nextFind = Time.realtimeSinceStartup + 3f;
                    _mgr = UnityEngine.Object.FindObjectOfType<EOSLobbyManager>();
                    if (_mgr == null) return;
                }

                // the lobby id is only on the interface
                var id = ((IEOSLobbyManager)_mgr).CurrentLobbyId;
                InLobby = _mgr.IsInLobby && !string.IsNullOrEmpty(id);
                if (!InLobby)
                {
                    if (Players.Count > 0) Players.Clear();
                    // Resetting here means rejoining any lobby shares again and can repeat earlier
                    // warnings.
                    _sharedFor = null; Told.Clear();
                    return;
                }
                IsHost = _mgr.IsOwner;

                // The cap equals the four chunks' total, so the encoded text always fits the
                // attributes.
                var text = ModList.Encode(ModList.Mine(cat), Chunk * MaxChunks);
                if (_sharedFor != id || _sharedText != text)
                {
                    if (Time.realtimeSinceStartup >= _nextShare)
                    {
                        _nextShare = Time.realtimeSinceStartup + 3f;
                        // State is recorded once the update is submitted; the callback clears
                        // _sharedFor if it later fails.
                        if (Share(id, text)) { _sharedFor = id; _sharedText = text; }
                    }
                }

                if (Time.realtimeSinceStartup < _nextRead) return;
                _nextRead = Time.realtimeSinceStartup + 4f;
                Read(id, ModList.Mine(cat));
            }
            catch (Exception e)
            {
                Error = e.Message;
                _disabled = true;
                ModManagerPlugin.Log?.LogWarning("Multiplayer mod check is off: " + e.Message);
            }
        }

        static bool Share(string lobbyId, string text)
        {
            var iface = EpicTransport.EOSSDKComponent.GetLobbyInterface();
            var me = EpicTransport.EOSSDKComponent.LocalUserProductId;
            if (iface == null || me == null) return false;

            var o = new UpdateLobbyModificationOptions { LobbyId = lobbyId, LocalUserId = me };
            if (iface.UpdateLobbyModification(ref o, out var mod) != Result.Success || mod == null)
                return false;

            for (var i = 0; i < MaxChunks; i++)
            {
                // Chunk i holds characters from i × 900, up to 900 of them; past the end it is
                // empty, so a shorter list overwrites what a longer one left. Example: 1000
                // characters give chunk 0 = 0–899, chunk 1 = 900–999, chunks 2 and 3 empty.
                var part = i * Chunk < text.Length
                    ? text.Substring(i * Chunk, Math.Min(Chunk, text.Length - i * Chunk))
                    : "";
                var a = new AttributeData { Key = Key + i, Value = new AttributeDataValue { AsUtf8 = part } };
                var opt = new LobbyModificationAddMemberAttributeOptions
                {
                    Attribute = a, Visibility = LobbyAttributeVisibility.Public,
                };
                mod.AddMemberAttribute(ref opt);
            }
            var u = new UpdateLobbyOptions { LobbyModificationHandle = mod };
            iface.UpdateLobby(ref u, null, (ref UpdateLobbyCallbackInfo cb) =>
            {
                if (cb.ResultCode != Result.Success)
                {
                    // let the next check try again, or a host can never see it
                    ModManagerPlugin.Log?.LogInfo("Couldn't share the mod list with the lobby: " + cb.ResultCode);
                    _sharedFor = null;
                }
            });
            // The handle is released right after UpdateLobby is called; the callback uses only
            // _sharedFor.
            mod.Release();
            return true;
        }

        static void Read(string lobbyId, List<SharedMod> mine)
        {
            var iface = EpicTransport.EOSSDKComponent.GetLobbyInterface();
            var me = EpicTransport.EOSSDKComponent.LocalUserProductId;
            if (iface == null || me == null) return;

            var o = new CopyLobbyDetailsHandleOptions { LobbyId = lobbyId, LocalUserId = me };
            if (iface.CopyLobbyDetailsHandle(ref o, out var d) != Result.Success || d == null) return;

            try
            {
                // the host's product user id
                string hostPuid = null;
                // The host is found from the lobby attribute host_puid; without it no member is
                // marked IsHost.
                var ho = new LobbyDetailsCopyAttributeByKeyOptions { AttrKey = "host_puid" };
                if (d.CopyAttributeByKey(ref ho, out var hp) == Result.Success && hp != null)
                    hostPuid = (string)(hp.Value.Data?.Value.AsUtf8);

                var co = new LobbyDetailsGetMemberCountOptions();
                var n = d.GetMemberCount(ref co);
                var found = new List<Player>();
                var myId = me.ToString();
                for (uint i = 0; i < n; i++)
                {
                    var io = new LobbyDetailsGetMemberByIndexOptions { MemberIndex = i };
                    var who = d.GetMemberByIndex(ref io);
                    if (who == null) continue;
                    var puid = who.ToString();
                    var p = new Player
                    {
                        Id = puid,
                        IsMe = puid == myId,
                        IsHost = hostPuid != null && puid == hostPuid,
                        Name = MemberText(d, who, "display_name") ?? "Player",
                    };
                    var sb = new StringBuilder();
                    for (var c = 0; c < MaxChunks; c++)
                        sb.Append(MemberText(d, who, Key + c) ?? "");
                    // Chunks are joined in index order; with no chunks, or text not starting with
                    // "1|", Mods stays null, so the member shows no list and gets no diff.
                    p.Mods = sb.Length > 0 ? ModList.Decode(sb.ToString()) : null;
                    if (!p.IsMe && p.Mods != null)
                        p.Diff = ModDiff.Of(mine, p.Mods);
                    found.Add(p);
                }

                Players.Clear();
                // Players is replaced in one step after the loop, sorted host first, then you,
                // then everyone else, each group by name.
                Players.AddRange(found.OrderBy(p => p.IsHost ? 0 : (p.IsMe ? 1 : 2)).ThenBy(p => p.Name));
                Announce();
            }
            finally { d.Release(); }
        }

        static string MemberText(LobbyDetails details, ProductUserId who, string key)
        {
            var o = new LobbyDetailsCopyMemberAttributeByKeyOptions { TargetUserId = who, AttrKey = key };
            return details.CopyMemberAttributeByKey(ref o, out var a) == Result.Success && a != null
                ? (string)(a.Value.Data?.Value.AsUtf8) : null;
        }

        static void Announce()
        {
            foreach (var p in Players.Where(p => !p.IsMe && p.Diff != null))
            {
                // The key holds the player id and the three counts, so a toast fires again only
                // when those counts change.
                var key = p.Id + "|" + p.Diff.TheyHave.Count + "|" + p.Diff.YouHave.Count + "|" + p.Diff.Versions.Count;
                // Told.Add runs before the Same test, so a matching state is recorded too and a
                // later return to the same counts stays quiet.
                if (!Told.Add(key) || p.Diff.Same) continue;
                var who = p.IsHost ? "The host" : p.Name;
                var parts = new List<string>();
                if (p.Diff.TheyHave.Count > 0) parts.Add(string.Format("has {0} mod(s) you don't", p.Diff.TheyHave.Count));
                if (p.Diff.YouHave.Count > 0) parts.Add(string.Format("is missing {0} of yours", p.Diff.YouHave.Count));
                if (p.Diff.Versions.Count > 0) parts.Add(string.Format("{0} on another version", p.Diff.Versions.Count));
                ModManagerPlugin.I?.Menu?.Toast(who + " " + string.Join(", ", parts.ToArray()) + ". " + "See Mods > Multiplayer.", false);
            }
        }
    }
}
