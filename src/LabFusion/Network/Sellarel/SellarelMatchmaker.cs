/*
 * Turns the game's lobby-browser requests into relay lobby queries and turns the relay's answers
 * back into lobby info the browser can show. Every public request starts from the same base query,
 * which asks only for lobbies whose open key is "True". It then adds its own conditions and passes
 * the query to Request. Request asks the network layer for matching entries and waits for its
 * callback. There it drops the local player's own entry and any entry whose parsed metadata is not
 * open. It then calls the caller's callback exactly once with an array, which may be empty.
 */
using System;
using System.Collections.Generic;
using PrisaVo.Shared;

namespace LabFusion.Network.Sellarel
{
    /// <summary>
    /// The lobby browser's view of the relay: every query asks for open lobbies, and the entries
    /// come back as standalone lobby snapshots.
    /// </summary>
    public class SellarelMatchmaker : IMatchmaker
    {
        private readonly SellarelNetworkLayer _layer;

        public SellarelMatchmaker(SellarelNetworkLayer layer)
        {
            _layer = layer;
        }

        public void RequestLobbies(Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            Request(OpenLobbies(), callback);
        }

        public void RequestLobbies(MatchmakerFilters filters, Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            // Privacy is compared as the enum's integer written as text, so private and locked
            // lobbies are left out only if hosts store the number, not the enum name.
            var query = OpenLobbies()
                .WithNotEqual(LobbyKeys.PrivacyKey, ((int)ServerPrivacy.PRIVATE).ToString())
                .WithNotEqual(LobbyKeys.PrivacyKey, ((int)ServerPrivacy.LOCKED).ToString());

            if (filters.FilterFull)
            {
                // false.ToString() is "False", so a lobby passes only if its full key holds
                // exactly that text.
                query.WithEqual(LobbyKeys.FullKey, false.ToString());
            }

            if (filters.FilterMismatchingVersions)
            {
                // Only major and minor are compared, so a 1.5 client still lists a 1.5 host whose
                // other version parts differ.
                query.WithEqual(LobbyKeys.VersionMajorKey, FusionMod.Version.Major.ToString())
                    .WithEqual(LobbyKeys.VersionMinorKey, FusionMod.Version.Minor.ToString());
            }

            Request(query, callback);
        }

        public void RequestLobbiesByCode(string code, Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            // The code is upper-cased so "abcd1234" finds a lobby stored as "ABCD1234"; a null
            // code stays null.
            Request(OpenLobbies().WithEqual(LobbyKeys.LobbyCodeKey, code?.ToUpper()), callback);
        }

        private static LobbyQuery OpenLobbies() => new LobbyQuery().WithEqual(LobbyKeys.HasLobbyOpenKey, true.ToString());

        private void Request(LobbyQuery query, Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            _layer.RequestLobbies(query, entries =>
            {
                var lobbies = new List<IMatchmaker.LobbyInfo>();

                foreach (var entry in entries)
                {
                    // A member's own lobby and the local player's lobby aren't offered.
                    if (entry.LobbyId == _layer.LocalPlatformID)
                    {
                        continue;
                    }

                    // The relay already filtered on the open key, but the flag is read again from
                    // the parsed metadata, so an entry that parses as not open is still dropped.
                    var lobby = new SellarelNetworkLobby(entry.Metadata);
                    var metadata = LobbyMetadataSerializer.ReadInfo(lobby);

                    if (metadata.HasLobbyOpen)
                    {
                        lobbies.Add(new IMatchmaker.LobbyInfo { Lobby = lobby, Metadata = metadata });
                    }
                }

                // A null callback is allowed; the reply is simply discarded.
                callback?.Invoke(new IMatchmaker.MatchmakerCallbackInfo { Lobbies = lobbies.ToArray() });
            });
        }
    }
}
