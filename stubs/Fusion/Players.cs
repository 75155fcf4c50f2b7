// Stand-in for the game host: LabFusion's players, senders, hooks, notifications and voice.
using System;
using System.Collections.Generic;
using System.Linq;
using FusionHost;
using LabFusion.Network;
using LabFusion.Player;

namespace LabFusion
{
    public class FusionMod
    {
        public static readonly Version Version = new Version(1, 14, 3);
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public ulong PlatformID { get; internal set; }
        public byte SmallID { get; internal set; }
        public string Username { get; internal set; }
        public bool IsMe => PlatformID == PlayerIDManager.LocalPlatformID;
    }

    public static class PlayerIDManager
    {
        private static readonly List<PlayerID> Players = new List<PlayerID>();

        public static ulong LocalPlatformID { get; private set; }

        public static int Count => Players.Count;

        public static void SetLongID(ulong platformID) => LocalPlatformID = platformID;

        public static bool HasPlayerID(ulong platformID) => Players.Any(p => p.PlatformID == platformID);

        public static PlayerID GetPlayerID(byte smallID) => Players.FirstOrDefault(p => p.SmallID == smallID);

        internal static string GetName(ulong platformID) => Players.FirstOrDefault(p => p.PlatformID == platformID)?.Username;

        /// <summary>Adds a player with the next free small id; null when it is already there.</summary>
        internal static PlayerID Add(ulong platformID, string username)
        {
            if (HasPlayerID(platformID)) return null;
            byte small = 0;
            while (Players.Any(p => p.SmallID == small)) small++;
            var player = new PlayerID { PlatformID = platformID, SmallID = small, Username = username };
            Players.Add(player);
            return player;
        }

        internal static PlayerID Remove(ulong platformID)
        {
            var player = Players.FirstOrDefault(p => p.PlatformID == platformID);
            if (player != null) Players.Remove(player);
            return player;
        }

        internal static void Clear() => Players.Clear();
    }

    public static class LocalPlayer
    {
        public static string Username { get; set; } = "";
    }
}

namespace LabFusion.Senders
{
    public static class ConnectionSender
    {
        public static void SendConnectionRequest() =>
            Broadcast(NativeMessageTag.ConnectionRequest, PlayerIDManager.LocalPlatformID, LocalPlayer.Username);

        public static void SendDisconnect(ulong platformID, string reason = "") =>
            Broadcast(NativeMessageTag.Disconnect, platformID, reason);

        private static void Broadcast(NativeMessageTag tag, ulong platformID, string text)
        {
            using var message = NetMessage.Create(tag, platformID, text);
            NetworkLayerManager.Layer?.BroadcastMessage(NetworkChannel.Reliable, message);
        }
    }
}

namespace LabFusion.Utilities
{
    public static class MultiplayerHooking
    {
        public delegate void PlayerUpdate(PlayerID id);

        public delegate void ServerEvent();

        public static event PlayerUpdate OnPlayerJoined;
        public static event PlayerUpdate OnPlayerLeft;
        public static event ServerEvent OnDisconnected;

        internal static void InvokePlayerJoined(PlayerID id) => OnPlayerJoined?.Invoke(id);
        internal static void InvokePlayerLeft(PlayerID id) => OnPlayerLeft?.Invoke(id);
        internal static void InvokeDisconnected() => OnDisconnected?.Invoke();
    }

    public static class TimeReferences
    {
        public static float DeltaTime { get; set; }
    }
}

namespace LabFusion.UI.Popups
{
    public enum NotificationType
    {
        INFORMATION,
        WARNING,
        ERROR,
        SUCCESS,
    }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowPopup { get; set; }
        public bool SaveToMenu { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// Every notification becomes one log line, and ShowPopup, SaveToMenu and PopupLength are
        /// ignored, whereas LabFusion's notifier can show an in-game popup and keep the
        /// notification in its menu.
        /// </summary>
        public static void Send(Notification notification) =>
            Game.Log(string.IsNullOrEmpty(notification.Message)
                ? $"[{notification.Type}] {notification.Title}"
                : $"[{notification.Type}] {notification.Title}: {notification.Message}");
    }
}

namespace LabFusion.Voice
{
    public interface IVoiceManager
    {
        void Enable();
        void Disable();
        void GetSpeaker(PlayerID id);
        void RemoveSpeaker(PlayerID id);
        void ClearManager();
    }
}

namespace LabFusion.Voice.Unity
{
    /// <summary>One speaker entry per player, no audio.</summary>
    public class UnityVoiceManager : IVoiceManager
    {
        private readonly HashSet<ulong> _speakers = new HashSet<ulong>();

        public void Enable() { }

        public void Disable() => ClearManager();

        public void GetSpeaker(PlayerID id) => _speakers.Add(id.PlatformID);

        public void RemoveSpeaker(PlayerID id) => _speakers.Remove(id.PlatformID);

        public void ClearManager() => _speakers.Clear();
    }
}
