// Stand-in for the game host: LabFusion's lobbies, lobby metadata and matchmaking types.
using System;
using System.Collections.Generic;
using System.Text.Json;
using LabFusion.Player;

namespace LabFusion.Data
{
    public class LobbyInfo
    {
        public ulong LobbyID { get; set; }
        public string LobbyCode { get; set; }
        public string LobbyHostName { get; set; }
        public int PlayerCount { get; set; }
    }

    public static class PersistentData
    {
        /// <summary>The game's persistent folder + "/Fusion/" + appended; the folder is made when missing.</summary>
        public static string GetPath(string appended)
        {
            var folder = System.IO.Path.Combine(FusionHost.Game.Folder, "Persistent", "Fusion");
            System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, appended);
        }
    }
}

namespace LabFusion.Network
{
    public interface INetworkLobby
    {
        void SetMetadata(string key, string value);
        bool TryGetMetadata(string key, out string value);
        string GetMetadata(string key);
        Action CreateJoinDelegate(ulong lobbyId);
    }

    public abstract class NetworkLobby : INetworkLobby
    {
        private readonly HashSet<string> _keys = new HashSet<string>();

        protected void SaveKey(string key) => _keys.Add(key);

        public abstract void SetMetadata(string key, string value);
        public abstract bool TryGetMetadata(string key, out string value);
        public abstract string GetMetadata(string key);
        public abstract Action CreateJoinDelegate(ulong lobbyId);
    }

    public struct MatchmakerFilters
    {
        public bool FilterFull;
        public bool FilterMismatchingVersions;
    }

    public interface IMatchmaker
    {
        void RequestLobbies(Action<MatchmakerCallbackInfo> callback);
        void RequestLobbies(MatchmakerFilters filters, Action<MatchmakerCallbackInfo> callback);
        void RequestLobbiesByCode(string code, Action<MatchmakerCallbackInfo> callback);

        public struct MatchmakerCallbackInfo
        {
            public LobbyInfo[] Lobbies;
        }

        public struct LobbyInfo
        {
            public INetworkLobby Lobby;
            public LobbyMetadataInfo Metadata;
        }
    }

    public static class LobbyKeys
    {
        public const string HasLobbyOpenKey = "HasLobbyOpen";
        public const string LobbyCodeKey = "LobbyCode";
        public const string PrivacyKey = "Privacy";
        public const string FullKey = "Full";
        public const string VersionMajorKey = "VersionMajor";
        public const string VersionMinorKey = "VersionMinor";
        public const string LobbyInfoKey = "LobbyInfo";
    }

    public enum ServerPrivacy
    {
        PUBLIC = 0,
        PRIVATE = 1,
        FRIENDS_ONLY = 2,
        LOCKED = 3,
    }

    public struct LobbyMetadataInfo
    {
        public Data.LobbyInfo LobbyInfo;
        public bool HasLobbyOpen;
        public string LobbyCode;
        public ServerPrivacy Privacy;
        public bool Full;
        public int VersionMajor;
        public int VersionMinor;

        public Action CreateJoinDelegate(INetworkLobby lobby) => lobby.CreateJoinDelegate(LobbyInfo.LobbyID);
    }

    public static class LobbyMetadataSerializer
    {
        public static void WriteInfo(INetworkLobby lobby)
        {
            var info = LobbyInfoManager.LobbyInfo;
            lobby.SetMetadata(LobbyKeys.HasLobbyOpenKey, (info != null && NetworkLayerManager.Layer?.IsHost == true).ToString());
            lobby.SetMetadata(LobbyKeys.LobbyCodeKey, info?.LobbyCode?.ToUpper() ?? "");
            // Privacy and Full are fixed in this stub, so the matchmaker's privacy and full
            // filters never drop its lobby. LabFusion writes them from the server's settings.
            lobby.SetMetadata(LobbyKeys.PrivacyKey, ((int)ServerPrivacy.PUBLIC).ToString());
            lobby.SetMetadata(LobbyKeys.FullKey, false.ToString());
            lobby.SetMetadata(LobbyKeys.VersionMajorKey, FusionMod.Version.Major.ToString());
            lobby.SetMetadata(LobbyKeys.VersionMinorKey, FusionMod.Version.Minor.ToString());
            lobby.SetMetadata(LobbyKeys.LobbyInfoKey, info == null ? "" : JsonSerializer.Serialize(info));
        }

        public static LobbyMetadataInfo ReadInfo(INetworkLobby lobby)
        {
            var result = new LobbyMetadataInfo();
            try
            {
                result.LobbyInfo = JsonSerializer.Deserialize<Data.LobbyInfo>(lobby.GetMetadata(LobbyKeys.LobbyInfoKey));
            }
            catch (JsonException)
            {
                return result;
            }
            if (result.LobbyInfo == null) return result;
            result.HasLobbyOpen = lobby.GetMetadata(LobbyKeys.HasLobbyOpenKey) == true.ToString();
            result.LobbyCode = lobby.GetMetadata(LobbyKeys.LobbyCodeKey);
            int.TryParse(lobby.GetMetadata(LobbyKeys.PrivacyKey), out var privacy);
            result.Privacy = (ServerPrivacy)privacy;
            result.Full = lobby.GetMetadata(LobbyKeys.FullKey) == true.ToString();
            int.TryParse(lobby.GetMetadata(LobbyKeys.VersionMajorKey), out result.VersionMajor);
            int.TryParse(lobby.GetMetadata(LobbyKeys.VersionMinorKey), out result.VersionMinor);
            return result;
        }
    }

    public static class LobbyInfoManager
    {
        public static Data.LobbyInfo LobbyInfo { get; private set; }

        public static event Action OnLobbyInfoChanged;

        public static void PushLobbyUpdate()
        {
            var layer = NetworkLayerManager.Layer;
            if (layer == null) return;
            // Only a host has a lobby to offer; anyone else writes its lobby as closed.
            LobbyInfo = !layer.IsHost ? null : new Data.LobbyInfo
            {
                LobbyID = PlayerIDManager.LocalPlatformID,
                LobbyCode = layer.GetServerCode(),
                LobbyHostName = LocalPlayer.Username,
                PlayerCount = PlayerIDManager.Count,
            };
            OnLobbyInfoChanged?.Invoke();
        }
    }
}
