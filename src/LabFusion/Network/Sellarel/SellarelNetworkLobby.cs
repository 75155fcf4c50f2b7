/*
 * Keeps a lobby's metadata as string pairs in two modes. Built with the layer, it is the local
 * lobby: it forwards each changed key to the relay and can resend all of them after a reconnect.
 * Built from a dictionary, it is a copy of another lobby's values that are only stored locally.
 */
using System;
using System.Collections.Generic;

namespace LabFusion.Network.Sellarel
{
    public class SellarelNetworkLobby : NetworkLobby
    {
        private readonly SellarelNetworkLayer _owner;
        private readonly Dictionary<string, string> _metadata = new Dictionary<string, string>();

        public SellarelNetworkLobby(SellarelNetworkLayer owner)
        {
            _owner = owner;
        }

        public SellarelNetworkLobby(Dictionary<string, string> metadata)
        {
            // a standalone snapshot of someone else's lobby; there is nothing to publish it on

            _owner = null;

            foreach (var pair in metadata)
            {
                _metadata[pair.Key] = pair.Value;
            }
        }

        public IReadOnlyDictionary<string, string> Metadata => _metadata;

        public override string GetMetadata(string key)
        {
            return _metadata.TryGetValue(key, out var value) ? value : string.Empty;
        }

        public override void SetMetadata(string key, string value)
        {
            // Null becomes empty, and a key set to its current value isn't sent again.
            value ??= string.Empty;

            if (_owner is null)
            {
                _metadata[key] = value;
                return;
            }

            SaveKey(key);

            if (_metadata.TryGetValue(key, out var current) && current == value)
            {
                return;
            }

            _metadata[key] = value;

            _owner.SendLobbyMetadata(key, value);
        }

        public override bool TryGetMetadata(string key, out string value)
        {
            // A key that holds only whitespace counts as absent.
            return _metadata.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value);
        }

        public override Action CreateJoinDelegate(ulong lobbyId)
        {
            // Returns null when the active layer isn't this one.
            var layer = NetworkLayerManager.Layer as SellarelNetworkLayer;

            if (layer is null)
            {
                return null;
            }

            return () =>
            {
                layer.JoinServer(lobbyId);
            };
        }

        internal void Republish()
        {
            if (_owner is null)
            {
                return;
            }

            // Resends every stored pair, including empty values.
            foreach (var pair in _metadata)
            {
                _owner.SendLobbyMetadata(pair.Key, pair.Value);
            }
        }
    }
}
