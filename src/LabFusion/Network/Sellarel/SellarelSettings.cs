/*
 * Loads, fills in and saves the relay connection settings and the identity secret, then turns them
 * into client options. Load first reads or creates the secret and then reads server.json with
 * bounds on each value. If no name is set, it takes one from an older client.json, and failing
 * that derives one from the secret. It writes server.json back when the file was missing or had no
 * name. ToOptions combines the values with the known-servers file and the Fusion version.
 */
using System;
using System.Collections.Generic;
using PrisaVo.Shared;
using PrisaVo.Shared.Crypto;
using LabFusion.Data;
using LabFusion.Utilities;
using MelonLoader.Utils;

namespace LabFusion.Network.Sellarel
{
    /// <summary>
    /// Everything the Sellarel server connection is configured from, by editing
    /// server.json in <see cref="Folder"/>, which is written with defaults when it is new.
    /// </summary>
    public sealed class SellarelSettings
    {
        /// <summary>
        /// Expected server public key when server.json supplies none.
        /// </summary>
        public const string DefaultServerPublicKey = "93ada706439715d18c4b6c6df1fdcdc86c394a8b6fc6e063a13ba3ef8b7f7174";

        public string Hostname = "sync.relay-host.example";
        public int TcpPort = Protocol.DefaultTcpPort;
        public int UdpPort = Protocol.DefaultUdpPort;

        public string ServerPublicKey = DefaultServerPublicKey;

        // Blank by default: a name is derived when none is set.
        public string Username = "";

        public int ConnectionTimeoutSeconds = 15;

        // The 32 bytes the player ID is derived from; kept on disk so the ID stays the same.
        public byte[] Secret { get; private set; }

        /// <summary>Where the settings file is kept.</summary>
        public static string Folder
        {
            get
            {
                string path;

                // Falls back to the persistent data folder when MelonLoader's user data directory
                // throws or is empty; either way the result ends in a PrisaVo subfolder.
                try
                {
                    path = MelonEnvironment.UserDataDirectory;
                }
                catch
                {
                    path = null;
                }

                if (string.IsNullOrEmpty(path))
                {
                    path = PersistentData.GetPath("");
                }

                return System.IO.Path.Combine(path, "PrisaVo");
            }
        }

        public static string SettingsPath => System.IO.Path.Combine(Folder, "server.json");

        /// <summary>
        /// The known-servers file and the identity key live in persistent data, not in Folder.
        /// </summary>
        public static string KnownServersPath => PersistentData.GetPath("known_servers.json");

        private static string SecretPath => PersistentData.GetPath("identity.key");

        public static SellarelSettings Load()
        {
            var settings = new SellarelSettings();

            // The secret is loaded first because the fallback name below is derived from it.
            settings.LoadSecret();

            // the file is written when it is new or holds no name yet
            var needsSave = true;

            try
            {
                if (System.IO.File.Exists(SettingsPath))
                {
                    var warnings = new List<string>();

                    var section = new JsonSection(MiniJson.ParseObject(System.IO.File.ReadAllText(SettingsPath)), string.Empty, warnings);

                    // Each value is read with its current default and the bounds passed to
                    // JsonSection; problems are collected in warnings and logged below rather than
                    // failing the load.
                    settings.Hostname = section.String("hostname", settings.Hostname, 253).Trim();
                    settings.TcpPort = section.Int("tcpPort", settings.TcpPort, 1, 65535);
                    settings.UdpPort = section.Int("udpPort", settings.UdpPort, 1, 65535);
                    // Trimmed and lowercased, so hex written in any case is stored in one form.
                    settings.ServerPublicKey = section.String("serverPublicKey", settings.ServerPublicKey, 64).Trim().ToLowerInvariant();
                    settings.Username = section.String("username", settings.Username, 64);
                    settings.ConnectionTimeoutSeconds = section.Int("connectionTimeoutSeconds", settings.ConnectionTimeoutSeconds, 3, 120);

                    foreach (var warning in warnings)
                    {
                        FusionLogger.Warn($"{SettingsPath}: {warning}");
                    }

                    needsSave = !section.Has("username") || string.IsNullOrWhiteSpace(settings.Username);

                    // A blank hostname falls back to the built-in default.
                    if (string.IsNullOrWhiteSpace(settings.Hostname))
                    {
                        settings.Hostname = "sync.relay-host.example";
                    }
                }
            }
            catch (Exception e)
            {
                FusionLogger.Warn($"Could not read {SettingsPath} ({e.Message}); using defaults.");
                // An unreadable file is not rewritten, so the user's edits aren't replaced by
                // defaults.
                needsSave = false;
            }

            // A name counts as missing when sanitising it leaves nothing.
            if (string.IsNullOrWhiteSpace(NameRules.Sanitize(settings.Username)))
            {
                // a name saved by an older client stands in until one is set here
                settings.Username = ReadPreviousName();
            }

            if (string.IsNullOrWhiteSpace(NameRules.Sanitize(settings.Username)))
            {
                var id = Identity.PlatformIdFromSecret(settings.Secret);
                // The last four digits of the ID, zero-padded: an ID of 1234567 gives "Player
                // 4567", and 42 gives "Player 0042".
                settings.Username = $"Player {id % 10000:0000}";
            }

            if (needsSave)
            {
                settings.Save();
            }

            return settings;
        }

        /// <summary>
        /// Reads a player name out of an older client.json in the settings folder,
        /// if there is one.
        /// </summary>
        private static string ReadPreviousName()
        {
            try
            {
                var path = System.IO.Path.Combine(Folder, "client.json");

                if (!System.IO.File.Exists(path))
                {
                    return string.Empty;
                }

                // Only a string at player.name is used; anything else, or any read or parse error,
                // yields an empty string.
                if (MiniJson.ParseObject(System.IO.File.ReadAllText(path)).TryGetValue("player", out var section)
                    && section is Dictionary<string, object> player
                    && player.TryGetValue("name", out var name)
                    && name is string text)
                {
                    return text.Trim();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        public void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Folder);

                // Only these six keys are written, as pretty JSON; the secret is kept in its own
                // file.
                var section = new Dictionary<string, object>
                {
                    ["hostname"] = Hostname,
                    ["tcpPort"] = TcpPort,
                    ["udpPort"] = UdpPort,
                    ["serverPublicKey"] = ServerPublicKey,
                    ["username"] = Username,
                    ["connectionTimeoutSeconds"] = ConnectionTimeoutSeconds
                };

                System.IO.File.WriteAllText(SettingsPath, MiniJson.Serialize(section, pretty: true));
            }
            catch (Exception e)
            {
                FusionLogger.Warn("Could not write " + SettingsPath + ": " + e.Message);
            }
        }

        private void LoadSecret()
        {
            try
            {
                if (System.IO.File.Exists(SecretPath))
                {
                    var secret = CryptoUtil.FromHex(System.IO.File.ReadAllText(SecretPath).Trim());

                    // A secret of the wrong length is treated like a missing one and replaced.
                    if (secret.Length == ProtocolLimits.SecretSize)
                    {
                        Secret = secret;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                FusionLogger.Warn("Identity file unreadable (" + e.Message + "); creating a new one.");
            }

            // A fresh random secret means a new player ID; if it can't be written, the next launch
            // makes yet another one.
            Secret = SecureRandom.Bytes(ProtocolLimits.SecretSize);

            try
            {
                System.IO.File.WriteAllText(SecretPath, CryptoUtil.ToHex(Secret));
            }
            catch (Exception e)
            {
                FusionLogger.Warn("Could not save identity (" + e.Message + "); your player ID will change next launch.");
            }
        }

        public RelayClientOptions ToOptions()
        {
            var fusionVersion = FusionMod.Version;

            // Each call creates a new KnownServers over the known-servers file and passes the
            // Fusion major and minor versions.
            return new RelayClientOptions
            {
                Hostname = Hostname,
                TcpPort = TcpPort,
                UdpPort = UdpPort,
                ServerPublicKey = ServerPublicKey,
                KnownServers = new KnownServers(KnownServersPath),
                Username = Username,
                Secret = Secret,
                FusionVersionMajor = fusionVersion.Major,
                FusionVersionMinor = fusionVersion.Minor,
                ClientVersion = "1.14.3",
                ConnectionTimeoutSeconds = ConnectionTimeoutSeconds,
                Log = FusionLogger.Log
            };
        }
    }
}
