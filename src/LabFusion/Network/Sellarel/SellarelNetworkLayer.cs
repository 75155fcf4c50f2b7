/*
 * Runs Fusion's multiplayer traffic over a relay client. LogIn starts a coroutine that waits on a
 * background connect. Once connected, the relay link stays open while game sessions are hosted or
 * joined on top of it, and it reconnects with a growing delay after retryable drops. Each frame
 * OnUpdateLayer pumps the client, delivers messages the local player sent to itself through a
 * loopback queue, and then drains relay events into Fusion's message reader or into the lobby,
 * session and reconnect handling. Sends choose a path from the two session flags: a host handles
 * its own server-bound traffic locally and relays client-bound traffic to members, while a joined
 * client sends only to its host. Lobby list requests are tracked by request id with a countdown,
 * and requests that time out or are cut off by a logout or lost connection get an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PrisaVo.Shared;
using LabFusion.Player;
using LabFusion.Senders;
using LabFusion.Utilities;
using LabFusion.UI.Popups;
using LabFusion.Voice;
using LabFusion.Voice.Unity;
using MelonLoader;

namespace LabFusion.Network.Sellarel
{
    /// <summary>
    /// Fusion network layer that carries game traffic through the Sellarel relay; the relay
    /// connection stays up while logged in and game sessions are started and dropped on top of it.
    /// </summary>
    public class SellarelNetworkLayer : NetworkLayer
    {
        public const string LayerTitle = "Sellarel";

        /// <summary>
        /// Seconds a lobby list request waits for its answer before UpdateLobbyRequests gives up
        /// and reports an empty list.
        /// </summary>
        private const float LobbySearchTimeout = 20f;

        /// <summary>
        /// OnInitializeLayer only creates this when it is null, so the same lobby object and its
        /// metadata survive a reconnect and can be republished.
        /// </summary>
        private SellarelNetworkLobby _currentLobby = null;
        private IVoiceManager _voiceManager = null;
        private IMatchmaker _matchmaker = null;

        /// <summary>
        /// Loopback queue: messages this process sends to itself are stored here and read in the
        /// next OnUpdateLayer rather than handled inside the send call.
        /// </summary>
        private readonly Queue<LocalMessage> _localMessages = new Queue<LocalMessage>();
        /// <summary>
        /// Outstanding lobby list requests, keyed by the id the relay client returned; an entry
        /// leaves when it is answered, times out or is failed.
        /// </summary>
        private readonly Dictionary<uint, LobbyRequest> _lobbyRequests = new Dictionary<uint, LobbyRequest>();

        public static SellarelNetworkLayer Instance { get; private set; }

        // settings saved while logging in, reused when the connection drops
        private SellarelSettings _settings;

        /// <summary>
        /// Null whenever there is no usable relay connection; code that reads it more than once
        /// takes a local copy, because handlers can clear it mid-call.
        /// </summary>
        private RelayClient _client;
        /// <summary>
        /// While hosting, both _isServerActive and _isConnectionActive are true. While joined, only
        /// the second is true, and outside a session both are false.
        /// </summary>
        private bool _isServerActive;
        private bool _isConnectionActive;
        /// <summary>
        /// Platform ID of the lobby in use: the local ID when hosting, the joined lobby's ID when
        /// joined, and 0 with no session; relay events for other lobbies are checked against it and
        /// ignored.
        /// </summary>
        private ulong _hostId;

        // what the user asked for; keeps the connection alive while logged in
        private bool _wantOnline;
        /// <summary>
        /// _loggedIn records that the logged-in event has fired, so reconnects don't fire it again;
        /// _connecting is set during a connect or a reconnect wait and makes LogIn return early.
        /// </summary>
        private bool _loggedIn;
        private bool _connecting;
        /// <summary>
        /// Counts reconnect tries since the last successful connect and sets the backoff delay in
        /// ReconnectRoutine.
        /// </summary>
        private int _reconnectAttempt;

        public override string Title => LayerTitle;

        public override string Platform => LayerTitle;

        public override bool IsHost => _isServerActive;

        public override bool IsClient => _isConnectionActive;

        public override INetworkLobby Lobby => _currentLobby;

        public override IVoiceManager VoiceManager => _voiceManager;

        public override IMatchmaker Matchmaker => _matchmaker;

        public ulong LocalPlatformID { get; private set; }

        /// <summary>
        /// False both when no client exists and when the client reports itself closed.
        /// </summary>
        public bool IsRelayConnected => _client is not null && !_client.IsClosed;

        public override bool CheckSupported() => true;

        public override bool CheckValidation() => true;

        public override void OnInitializeLayer()
        {
            Instance = this;

            // ??= keeps the existing lobby object, and the metadata it holds, if the layer is
            // initialised again.
            _currentLobby ??= new SellarelNetworkLobby(this);
            _voiceManager = new UnityVoiceManager();
            _voiceManager.Enable();

            _matchmaker = new SellarelMatchmaker(this);

            HookEvents();
        }

        public override void OnDeinitializeLayer()
        {
            Disconnect();

            UnHookEvents();

            _voiceManager?.Disable();
            _voiceManager = null;
            _matchmaker = null;
            _currentLobby = null;
        }

        public override void LogIn()
        {
            // A second LogIn while logged in, or while a connect or reconnect is pending, would
            // start a parallel connection, so it is ignored.
            if (_loggedIn || _connecting)
            {
                return;
            }

            _wantOnline = true;
            _reconnectAttempt = 0;

            // Settings are re-read on each login and kept in _settings, so later reconnects use
            // the same values.
            _settings = SellarelSettings.Load();

            FusionLogger.Log($"Logging in to the Sellarel server at {_settings.Hostname} (TCP {_settings.TcpPort}, UDP {_settings.UdpPort}) as {_settings.Username}...");

            MelonCoroutines.Start(ConnectRoutine(firstLogIn: true));
        }

        public override void LogOut()
        {
            _wantOnline = false;

            // Disconnect runs before _client is cleared because it calls Leave on the client; the
            // relay connection itself is closed only afterwards.
            Disconnect();

            var client = _client;
            _client = null;
            client?.Disconnect();

            // Callers waiting on lobby lists get an empty list now instead of waiting for their
            // timeout.
            FailPendingLobbyRequests();

            if (_loggedIn)
            {
                _loggedIn = false;
                InvokeLoggedOutEvent();
            }
        }

        #region Connecting

        // the connecting runs on a background task while the coroutine waits for it
        private IEnumerator ConnectRoutine(bool firstLogIn)
        {
            _connecting = true;

            // No cancellation token is passed, so a logout can't stop the attempt; the
            // !_wantOnline check after it completes discards the result instead.
            var connectTask = RelayClient.ConnectAsync(_settings.ToOptions(), System.Threading.CancellationToken.None);

            while (!connectTask.IsCompleted)
            {
                yield return null;
            }

            _connecting = false;

            // A faulted task becomes a retryable failure that carries the innermost exception
            // message; a canceled task has no Exception, which gives "Unknown error".
            var result = connectTask.IsCompletedSuccessfully
                ? connectTask.Result
                : new RelayConnectResult { Success = false, Error = connectTask.Exception?.GetBaseException().Message ?? "Unknown error", Retryable = true };

            if (!_wantOnline)
            {
                // logged out while connecting
                result.Client?.Dispose();
                yield break;
            }

            if (!result.Success)
            {
                FusionLogger.Warn("Sellarel server connection failed: " + result.Error);

                // Only the first login gives up and tells the user; a failed reconnect schedules
                // another attempt with a longer delay.
                if (firstLogIn)
                {
                    // _loggedIn stays false here, so the user can call LogIn again.
                    _wantOnline = false;

                    Notifier.Send(new Notification
                    {
                        Title = "Log In Failed",
                        Message = $"Couldn't reach the Sellarel server ({_settings.Hostname}).\n{result.Error}",
                        SaveToMenu = false,
                        ShowPopup = true,
                        Type = NotificationType.ERROR,
                        PopupLength = 6f
                    });
                }
                else
                {
                    MelonCoroutines.Start(ReconnectRoutine());
                }

                yield break;
            }

            _client = result.Client;
            // A successful connect resets the backoff, so the next drop starts again at 2s.
            _reconnectAttempt = 0;

            LocalPlatformID = _client.PlatformId;

            // The client's platform ID becomes the local player's Fusion long ID, and the client's
            // username replaces the local one.
            PlayerIDManager.SetLongID(_client.PlatformId);
            LocalPlayer.Username = _client.Username;

            FusionLogger.Log($"Connected to {_client.ServerName} ({_client.ServerAddress}) as {_client.Username} with ID {_client.PlatformId}. Server key {result.ServerFingerprint}.");

            // The logged-in event fires once per login; a reconnect only republishes lobby
            // metadata and shows a notice.
            if (firstLogIn)
            {
                _loggedIn = true;
                InvokeLoggedInEvent();
            }
            else
            {
                // re-publish anything the host has set on its lobby
                _currentLobby?.Republish();

                Notifier.Send(new Notification
                {
                    Title = "Reconnected",
                    Message = "Reconnected to the Sellarel server.",
                    SaveToMenu = false,
                    ShowPopup = true,
                    Type = NotificationType.SUCCESS
                });
            }

            if (!string.IsNullOrWhiteSpace(_client.Motd))
            {
                FusionLogger.Log(_client.Motd);
            }
        }

        private IEnumerator ReconnectRoutine()
        {
            _reconnectAttempt++;
            // _connecting is set for the whole wait, so LogIn can't start a second connection
            // meanwhile.
            _connecting = true;

            // back off with cap at 30s: 2s, 4s, 6s ... 30s
            var delay = Math.Min(30f, 2f * _reconnectAttempt);

            var waited = 0f;

            while (waited < delay)
            {
                // The delay is summed from frame times, so it advances only while the coroutine is
                // ticked.
                waited += TimeReferences.DeltaTime;
                yield return null;
            }

            _connecting = false;

            // Stops if the user logged out during the wait or if a connection is already up.
            if (!_wantOnline || IsRelayConnected)
            {
                yield break;
            }

            FusionLogger.Log($"Reconnecting to the Sellarel server (attempt {_reconnectAttempt})...");

            MelonCoroutines.Start(ConnectRoutine(firstLogIn: false));
        }

        #endregion

        #region Network Loop

        public override void OnUpdateLayer()
        {
            // Captured once so the event loop below keeps draining this client even if a handler
            // clears or replaces _client.
            var client = _client;

            if (client is not null)
            {
                client.Update(MonoClock.Seconds);
            }

            // messages queued locally (from this client's own sends) are delivered
            // through the same handling path as network ones; a Disconnect while handling one
            // clears the queue, which ends the loop
            var localCount = _localMessages.Count;

            for (var i = 0; i < localCount && _localMessages.Count > 0; i++)
            {
                var local = _localMessages.Dequeue();

                // Local messages are reported as coming from the local platform ID.
                ReceiveMessage(local.Data, local.IsServerHandled, LocalPlatformID);
            }

            if (client is not null)
            {
                // Every pending event is drained each frame, before lobby request timeouts are
                // counted down.
                while (client.TryGetEvent(out var relayEvent))
                {
                    HandleRelayEvent(client, relayEvent);
                }
            }

            UpdateLobbyRequests();
        }

        private void HandleRelayEvent(RelayClient client, RelayEvent e)
        {
            switch (e.Kind)
            {
                case RelayEventKind.FromMember:
                    // a client's message, relayed by the server
                    if (_isServerActive)
                    {
                        // Only a host accepts member messages, and it marks them server-handled
                        // with the sender's ID.
                        ReceiveMessage(e.Data, isServerHandled: true, e.Sender);
                    }

                    break;

                case RelayEventKind.FromHost:
                    // the lobby's message, relayed by the server (only when not hosting)
                    if (_isConnectionActive && !_isServerActive && e.Sender == _hostId)
                    {
                        // The sender must equal _hostId, so traffic from a lobby other than the
                        // joined one is dropped.
                        ReceiveMessage(e.Data, isServerHandled: false, e.Sender);
                    }

                    break;

                case RelayEventKind.MemberLeft:
                    OnMemberLeft(e.Sender);
                    break;

                case RelayEventKind.JoinResult:
                    // A refused join only matters while this client is still joined to that same
                    // lobby; it ends the session with the server's text.
                    if (!e.Ok && _isConnectionActive && !_isServerActive && e.LobbyId == _hostId)
                    {
                        NetworkHelper.Disconnect(e.Text);
                    }

                    break;

                case RelayEventKind.LobbyClosed:
                    // The closing of the lobby in use ends the session for host and client alike.
                    if ((_isConnectionActive || _isServerActive) && e.LobbyId == _hostId)
                    {
                        NetworkHelper.Disconnect(e.Text);
                    }

                    break;

                case RelayEventKind.LobbyList:
                    // Answers for unknown ids, because they already timed out or failed, are
                    // ignored; a matched request is removed before its callback runs.
                    if (_lobbyRequests.TryGetValue(e.RequestId, out var lobbyRequest))
                    {
                        _lobbyRequests.Remove(e.RequestId);
                        lobbyRequest.Callback?.Invoke(e.Lobbies);
                    }

                    break;

                case RelayEventKind.Notice:
                    Notifier.Send(new Notification
                    {
                        Title = "Sellarel Server",
                        Message = e.Text,
                        SaveToMenu = true,
                        ShowPopup = true,
                        PopupLength = 5f
                    });

                    break;

                case RelayEventKind.Disconnected:
                    OnRelayDisconnected(client, e);
                    break;
            }
        }

        private void OnRelayDisconnected(RelayClient client, RelayEvent e)
        {
            // Events from a client that is no longer current, after a logout or a newer
            // connection, are ignored.
            if (!ReferenceEquals(_client, client))
            {
                return;
            }

            // Cleared before anything else so the calls below see no relay connection.
            _client = null;
            client.Dispose();

            FusionLogger.Warn("Lost the Sellarel server connection: " + e.Text);

            FailPendingLobbyRequests();

            // game session state can't be restored; dropping it lets the normal
            // Fusion / multiplayer events clean up while the transport reconnects
            if (_isConnectionActive || _isServerActive)
            {
                NetworkHelper.Disconnect(e.Text);
            }

            if (!_wantOnline)
            {
                return;
            }

            // Retryable reasons, plus protocol errors, start the backoff loop; any other reason
            // logs the user out fully, which clears _wantOnline so nothing retries.
            if (DisconnectReasonText.IsRetryable(e.Reason) || e.Reason == PrisaVo.Shared.DisconnectReason.ProtocolError)
            {
                Notifier.Send(new Notification
                {
                    Title = "Connection Lost",
                    Message = e.Text + "\nReconnecting...",
                    SaveToMenu = false,
                    ShowPopup = true,
                    Type = NotificationType.WARNING,
                    PopupLength = 4f
                });

                MelonCoroutines.Start(ReconnectRoutine());
            }
            else
            {
                // retrying won't help

                Notifier.Send(new Notification
                {
                    Title = "Logged Out",
                    Message = e.Text,
                    SaveToMenu = true,
                    ShowPopup = true,
                    Type = NotificationType.ERROR,
                    PopupLength = 6f
                });

                LogOut();
            }
        }

        private void OnMemberLeft(ulong platformID)
        {
            // Only a host acts on members leaving, and only for IDs Fusion knows as players.
            if (!_isServerActive)
            {
                return;
            }

            if (PlayerIDManager.HasPlayerID(platformID))
            {
                // Runs Fusion's server-side leave handling, then sends a disconnect for that ID
                // with an empty reason.
                InternalServerHelpers.OnPlayerLeft(platformID);
                ConnectionSender.SendDisconnect(platformID, "");
            }
        }

        /// <summary>
        /// Reads a Fusion message out of a received payload.
        /// </summary>
        private static void ReceiveMessage(byte[] data, bool isServerHandled, ulong platformID)
        {
            try
            {
                // Exceptions from reading a message are logged and swallowed, so one bad payload
                // doesn't break the update loop.
                NativeMessageHandler.ReadMessage(new ReadableMessage
                {
                    Buffer = data,
                    IsServerHandled = isServerHandled,
                    PlatformID = platformID
                });
            }
            catch (Exception e)
            {
                FusionLogger.LogException("reading a Sellarel message", e);
            }
        }

        /// <summary>
        /// Views the first Length bytes of the message buffer, and the relay sends read from that
        /// view.
        /// </summary>
        private unsafe static ReadOnlySpan<byte> AsSpan(NetMessage message) => new ReadOnlySpan<byte>(message.Buffer, message.Length);

        private void QueueLocal(NetMessage message, bool isServerHandled)
        {
            // Takes a byte array of the message at send time for delivery in a later
            // OnUpdateLayer.
            _localMessages.Enqueue(new LocalMessage
            {
                Data = message.ToByteArray(),
                IsServerHandled = isServerHandled
            });
        }

        #endregion

        #region Messaging

        public override bool IsFriend(ulong userId) => userId == PlayerIDManager.LocalPlatformID;

        public override void BroadcastMessage(NetworkChannel channel, NetMessage message)
        {
            // A host broadcast goes to every member plus the host itself, while a client can only
            // reach the host.
            if (IsHost)
            {
                BroadcastToClients(channel, message);
            }
            else
            {
                SendToServer(channel, message);
            }
        }

        private void BroadcastToClients(NetworkChannel channel, NetMessage message)
        {
            // The host's own copy goes through the loopback queue as a client-side message, so the
            // host receives its broadcast like any member.
            QueueLocal(message, isServerHandled: false);

            // The channel maps to the relay's reliable flag: Reliable sends true and any other
            // channel sends false.
            _client?.SendToAllMembers(AsSpan(message), channel == NetworkChannel.Reliable);
        }

        public override void SendToServer(NetworkChannel channel, NetMessage message)
        {
            if (_isServerActive)
            {
                // hosts take this path too; loop it straight back
                QueueLocal(message, isServerHandled: true);
            }
            else if (_isConnectionActive && _client is not null)
            {
                // A client only sends while joined, and otherwise the message is dropped; send
                // exceptions are logged, not thrown.
                try
                {
                    _client.SendToHost(AsSpan(message), channel == NetworkChannel.Reliable);
                }
                catch (Exception e)
                {
                    FusionLogger.LogException("sending a message to the server", e);
                }
            }
        }

        public override void SendFromServer(byte userId, NetworkChannel channel, NetMessage message)
        {
            // Maps Fusion's small player ID to a platform ID; an unknown ID drops the message.
            var playerId = PlayerIDManager.GetPlayerID(userId);

            if (playerId is not null)
            {
                SendFromServer(playerId.PlatformID, channel, message);
            }
        }

        public override void SendFromServer(ulong userId, NetworkChannel channel, NetMessage message)
        {
            if (!IsHost)
            {
                return;
            }

            // A message addressed to the local platform ID loops back as client-side instead of
            // going over the relay.
            if (userId == LocalPlatformID)
            {
                QueueLocal(message, isServerHandled: false);
            }
            else
            {
                _client?.SendToMember(userId, AsSpan(message), channel == NetworkChannel.Reliable);
            }
        }

        #endregion

        #region Starting a session

        public override void StartServer()
        {
            if (!IsRelayConnected)
            {
                SendNotConnectedNotification();
                return;
            }

            // Any current session is dropped first, which runs Fusion's disconnect handling before
            // the new server starts.
            if (_isConnectionActive || _isServerActive)
            {
                Disconnect();
            }

            _client.StartServer();

            // A host is its own lobby: its ID becomes _hostId, and both flags are set because the
            // host also acts as a client.
            _hostId = LocalPlatformID;
            _isServerActive = true;
            _isConnectionActive = true;

            InternalServerHelpers.OnStartServer();

            // Each new server gets a fresh 8-character code, and the refresh also pushes a lobby
            // update.
            RefreshServerCode();
        }

        public override void Disconnect(string reason = "")
        {
            // Does nothing outside a session, so callers can call it without checking.
            if (!_isServerActive && !_isConnectionActive)
            {
                return;
            }

            try
            {
                // A failure while leaving on the relay is only logged; the local session state is
                // reset regardless.
                _client?.Leave();
            }
            catch
            {
                FusionLogger.Log("Error leaving the Sellarel server");
            }

            _isServerActive = false;
            _isConnectionActive = false;
            _hostId = 0;

            // Pending loopback messages belong to the ended session and are dropped.
            _localMessages.Clear();

            InternalServerHelpers.OnDisconnect(reason);
        }

        public override void DisconnectUser(ulong platformID)
        {
            // Only a host can remove users, and it never removes itself.
            if (!_isServerActive || platformID == LocalPlatformID)
            {
                return;
            }

            _client?.DisconnectUser(platformID);
        }

        #endregion

        #region Server Codes

        public string ServerCode { get; private set; }

        public override string GetServerCode() => ServerCode;

        public override void RefreshServerCode()
        {
            ServerCode = RandomCodeGenerator.GetString(8);

            LobbyInfoManager.PushLobbyUpdate();
        }

        public override void JoinServerByCode(string code)
        {
            if (Matchmaker is null)
            {
                return;
            }

            // The lookup is asynchronous. The first matching lobby is joined, and no match shows a
            // notice; code?.ToUpper keeps a null code from throwing while the message is built.
            Matchmaker.RequestLobbiesByCode(code, (info) =>
            {
                if (info.Lobbies.Length == 0)
                {
                    Notifier.Send(new Notification
                    {
                        Title = "Not Found",
                        Message = $"No server has the code {code?.ToUpper()}.",
                        SaveToMenu = false,
                        ShowPopup = true,
                        Type = NotificationType.WARNING
                    });

                    return;
                }

                JoinServer(info.Lobbies[0].Metadata.LobbyInfo.LobbyID);
            });
        }

        #endregion

        #region Lobbies

        internal void SendLobbyMetadata(string key, string value)
        {
            _client?.SetLobbyMetadata(key, value);
        }

        internal void RequestLobbies(LobbyQuery query, Action<List<LobbyEntry>> callback)
        {
            // Without a live relay, the callback runs at once with an empty list.
            if (!IsRelayConnected)
            {
                callback?.Invoke(new List<LobbyEntry>());
                return;
            }

            var requestId = _client.RequestLobbies(query);

            _lobbyRequests[requestId] = new LobbyRequest
            {
                Callback = callback,
                TimeRemaining = LobbySearchTimeout
            };
        }

        private void UpdateLobbyRequests()
        {
            if (_lobbyRequests.Count <= 0)
            {
                return;
            }

            var deltaTime = TimeReferences.DeltaTime;

            // Iterates a copy because entries are removed inside the loop; LobbyRequest is a
            // class, so lowering TimeRemaining here changes the stored entry.
            foreach (var pair in _lobbyRequests.ToArray())
            {
                pair.Value.TimeRemaining -= deltaTime;

                if (pair.Value.TimeRemaining <= 0)
                {
                    // Removed before the callback, so a callback that issues a new request isn't
                    // affected.
                    _lobbyRequests.Remove(pair.Key);

                    Notifier.Send(new Notification
                    {
                        Title = "Timed Out",
                        Message = "Requesting lobbies took too long.",
                        ShowPopup = true,
                        SaveToMenu = false
                    });

                    pair.Value.Callback?.Invoke(new List<LobbyEntry>());
                }
            }
        }

        private void FailPendingLobbyRequests()
        {
            if (_lobbyRequests.Count <= 0)
            {
                return;
            }

            // Copied and cleared before the callbacks run, so a callback that starts a new request
            // adds to an empty table instead of changing it mid-loop.
            var requests = _lobbyRequests.Values.ToArray();

            _lobbyRequests.Clear();

            foreach (var request in requests)
            {
                request.Callback?.Invoke(new List<LobbyEntry>());
            }
        }

        private static void SendNotConnectedNotification()
        {
            Notifier.Send(new Notification
            {
                Title = "Not Connected",
                Message = "You aren't connected to the Sellarel server right now. Wait for it to reconnect and try again.",
                SaveToMenu = false,
                ShowPopup = true,
                Type = NotificationType.ERROR,
                PopupLength = 4f
            });
        }

        private class LobbyRequest
        {
            public Action<List<LobbyEntry>> Callback;

            public float TimeRemaining;
        }

        private struct LocalMessage
        {
            public byte[] Data;
            public bool IsServerHandled;
        }

        #endregion

        #region Joining a session

        public void JoinServer(ulong serverId)
        {
            if (!IsRelayConnected)
            {
                SendNotConnectedNotification();
                return;
            }

            if (_isConnectionActive || _isServerActive)
            {
                Disconnect();
            }

            _client.JoinServer(serverId);

            // The target lobby becomes _hostId so only its FromHost traffic is accepted, and then
            // the Fusion connection request is sent.
            _hostId = serverId;
            _isServerActive = false;
            _isConnectionActive = true;

            ConnectionSender.SendConnectionRequest();
        }

        #endregion

        #region Hooks

        private void HookEvents()
        {
            MultiplayerHooking.OnPlayerJoined += OnPlayerJoin;
            MultiplayerHooking.OnPlayerLeft += OnPlayerLeave;
            MultiplayerHooking.OnDisconnected += OnDisconnect;

            LobbyInfoManager.OnLobbyInfoChanged += OnUpdateLobby;
        }

        private void UnHookEvents()
        {
            MultiplayerHooking.OnPlayerJoined -= OnPlayerJoin;
            MultiplayerHooking.OnPlayerLeft -= OnPlayerLeave;
            MultiplayerHooking.OnDisconnected -= OnDisconnect;

            LobbyInfoManager.OnLobbyInfoChanged -= OnUpdateLobby;
        }

        private void OnPlayerJoin(PlayerID id)
        {
            if (VoiceManager is null)
            {
                return;
            }

            // A speaker is created for each remote player as they join, and none for the local
            // player.
            if (!id.IsMe)
            {
                VoiceManager.GetSpeaker(id);
            }
        }

        private void OnPlayerLeave(PlayerID id)
        {
            if (VoiceManager is null)
            {
                return;
            }

            VoiceManager.RemoveSpeaker(id);
        }

        private void OnDisconnect()
        {
            if (VoiceManager is null)
            {
                return;
            }

            // All speakers are cleared when a session ends.
            VoiceManager.ClearManager();
        }

        public void OnUpdateLobby()
        {
            if (Lobby is null)
            {
                return;
            }

            // Writes the current lobby info into the lobby's metadata, which SetMetadata forwards
            // to the relay when a value changed.
            LobbyMetadataSerializer.WriteInfo(Lobby);
        }

        #endregion
    }
}
