// Stand-in for the game host: LabFusion's network layer registry, messages and session helpers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using FusionHost;
using LabFusion.Player;
using LabFusion.UI.Popups;
using LabFusion.Utilities;
using LabFusion.Voice;

namespace LabFusion.Network
{
    public abstract class NetworkLayer
    {
        /// <summary>Every registered layer, by title.</summary>
        public static readonly Dictionary<string, NetworkLayer> Layers = new Dictionary<string, NetworkLayer>();

        public abstract string Platform { get; }
        public virtual string Title => Platform;
        public virtual bool IsHost => false;
        public virtual bool IsClient => false;
        public virtual INetworkLobby Lobby => null;
        public virtual IVoiceManager VoiceManager => null;
        public virtual IMatchmaker Matchmaker => null;

        public abstract bool CheckSupported();
        public abstract bool CheckValidation();
        public abstract void StartServer();
        public abstract void Disconnect(string reason = "");
        public abstract void DisconnectUser(ulong platformID);
        public abstract void OnInitializeLayer();
        public abstract void OnDeinitializeLayer();
        public abstract void LogIn();
        public abstract void LogOut();

        public virtual bool IsFriend(ulong userId) => false;
        public virtual void SendFromServer(byte userId, NetworkChannel channel, NetMessage message) { }
        public virtual void SendFromServer(ulong userId, NetworkChannel channel, NetMessage message) { }
        public virtual void SendToServer(NetworkChannel channel, NetMessage message) { }
        public virtual void BroadcastMessage(NetworkChannel channel, NetMessage message) { }
        public virtual void OnUpdateLayer() { }
        public virtual string GetServerCode() => null;
        public virtual void RefreshServerCode() { }
        public virtual void JoinServerByCode(string code) { }

        public static void RegisterLayer<T>() where T : NetworkLayer, new()
        {
            var layer = new T();
            Layers[layer.Title] = layer;
        }

        protected void InvokeLoggedInEvent()
        {
            NetworkLayerManager.Layer = this;
            OnInitializeLayer();
        }

        protected void InvokeLoggedOutEvent()
        {
            OnDeinitializeLayer();
            if (NetworkLayerManager.Layer == this) NetworkLayerManager.Layer = null;
        }
    }

    public static class NetworkLayerManager
    {
        public static NetworkLayer Layer { get; internal set; }

        public static void LogIn(NetworkLayer layer) => layer.LogIn();
    }

    public enum NetworkChannel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }

    /// <summary>The host's own messages: the kind, a platform id, then UTF-8 text.</summary>
    public enum NativeMessageTag : byte
    {
        ConnectionRequest = 1,
        ConnectionAccepted = 2,
        Disconnect = 3,
        Text = 4,
    }

    public sealed unsafe class NetMessage : IDisposable
    {
        public byte* Buffer { get; private set; }
        public int Length { get; }

        private NetMessage(byte[] data)
        {
            Length = data.Length;
            Buffer = (byte*)Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, (IntPtr)Buffer, data.Length);
        }

        public static NetMessage Create(NativeMessageTag tag, ulong platformID, string text)
        {
            var body = Encoding.UTF8.GetBytes(text ?? "");
            var data = new byte[9 + body.Length];
            data[0] = (byte)tag;
            BitConverter.TryWriteBytes(data.AsSpan(1), platformID);
            body.CopyTo(data, 9);
            return new NetMessage(data);
        }

        public byte[] ToByteArray() => new ReadOnlySpan<byte>(Buffer, Length).ToArray();

        public void Dispose()
        {
            if (Buffer == null) return;
            Marshal.FreeHGlobal((IntPtr)Buffer);
            Buffer = null;
        }
    }

    public ref struct ReadableMessage
    {
        public ReadOnlySpan<byte> Buffer;
        public bool IsServerHandled;
        public ulong? PlatformID;
    }

    public static class NativeMessageHandler
    {
        public static void ReadMessage(ReadableMessage message)
        {
            if (message.Buffer.Length < 9) throw new ArgumentException("message too short");
            var tag = (NativeMessageTag)message.Buffer[0];
            ulong id = BitConverter.ToUInt64(message.Buffer.Slice(1, 8));
            string text = Encoding.UTF8.GetString(message.Buffer.Slice(9));
            var layer = NetworkLayerManager.Layer;

            switch (tag)
            {
                case NativeMessageTag.ConnectionRequest when message.IsServerHandled:
                    var joined = PlayerIDManager.Add(id, text);
                    if (joined != null) MultiplayerHooking.InvokePlayerJoined(joined);
                    Game.Log($"{text} Joined");
                    LobbyInfoManager.PushLobbyUpdate();
                    using (var reply = NetMessage.Create(NativeMessageTag.ConnectionAccepted, PlayerIDManager.LocalPlatformID, LocalPlayer.Username))
                    {
                        layer?.SendFromServer(id, NetworkChannel.Reliable, reply);
                    }
                    break;

                case NativeMessageTag.ConnectionAccepted when !message.IsServerHandled:
                    PlayerIDManager.Add(PlayerIDManager.LocalPlatformID, LocalPlayer.Username);
                    var host = PlayerIDManager.Add(id, text);
                    if (host != null) MultiplayerHooking.InvokePlayerJoined(host);
                    Game.Log($"Joined the server of {text}");
                    break;

                case NativeMessageTag.Disconnect:
                    if (id == PlayerIDManager.LocalPlatformID) NetworkHelper.Disconnect(text);
                    else InternalServerHelpers.OnPlayerLeft(id);
                    break;

                case NativeMessageTag.Text:
                    var sender = message.PlatformID ?? id;
                    var name = sender == PlayerIDManager.LocalPlatformID ? LocalPlayer.Username
                        : PlayerIDManager.GetName(sender) ?? sender.ToString();
                    Game.Log($"{name}: {text}");
                    break;
            }
        }
    }

    public static class NetworkHelper
    {
        public static void Disconnect(string reason = "") => NetworkLayerManager.Layer?.Disconnect(reason);
    }

    public static class InternalServerHelpers
    {
        public static void OnStartServer()
        {
            PlayerIDManager.Add(PlayerIDManager.LocalPlatformID, LocalPlayer.Username);
            LobbyInfoManager.PushLobbyUpdate();
        }

        public static void OnDisconnect(string reason = "")
        {
            PlayerIDManager.Clear();
            LobbyInfoManager.PushLobbyUpdate();
            MultiplayerHooking.InvokeDisconnected();
            Notifier.Send(new Notification { Title = "Disconnected", Message = reason, Type = NotificationType.INFORMATION });
        }

        public static void OnPlayerLeft(ulong platformId)
        {
            var player = PlayerIDManager.Remove(platformId);
            if (player == null) return;
            Notifier.Send(new Notification { Title = $"{player.Username} Left", Type = NotificationType.INFORMATION });
            MultiplayerHooking.InvokePlayerLeft(player);
            LobbyInfoManager.PushLobbyUpdate();
        }
    }

    public static class RandomCodeGenerator
    {
        private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public static string GetString(int length)
        {
            var code = new char[length];
            for (int i = 0; i < length; i++) code[i] = Characters[Random.Shared.Next(Characters.Length)];
            return new string(code);
        }
    }
}
