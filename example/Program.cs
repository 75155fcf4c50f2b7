// The game's part, on the host stand-in: loads the mod the way the mod loader does, logs in
// through the Sellarel layer, runs frames and turns each typed line into a menu action.
// dotnet run --project example -- [game folder]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FusionHost;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;

// The game folder comes from the first argument or the current directory, is made absolute, and is
// created up front so the paths built under it exist before the mod loads.
Game.Folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Directory.CreateDirectory(Game.Folder);

// The mod assembly is loaded by name, and its MelonInfo attribute names the type to create; the
// two init calls then run in that order before anything else touches the mod.
var info = Assembly.Load("LanvaVo").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();
mod.OnLateInitializeMelon();
Game.Log($"Loaded {info.Name} {info.Version} by {info.Author}");

var layer = NetworkLayer.Layers["Sellarel"];
NetworkLayerManager.LogIn(layer);

// Console lines go through a thread-safe queue so the blocking ReadLine stays off the frame loop;
// when input ends, "quit" is queued so the loop still exits, and the background flag keeps this
// thread from holding the process open.
var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();

// Holds the lobbies from the last "list" reply, so "joinid" can only pick from what was shown; it
// starts empty.
IMatchmaker.LobbyInfo[] listed = Array.Empty<IMatchmaker.LobbyInfo>();
while (true)
{
    // Each pass runs one frame with a fixed 1/30 s delta and then sleeps about 33 ms, and at most
    // one command is handled per frame.
    Game.Frame(1f / 30f);
    Thread.Sleep(33);
    if (!lines.TryDequeue(out var command)) continue;
    // The split stops at three parts so the text of "send" keeps its spaces: "send reliable hi
    // there" gives "send", "reliable", "hi there".
    var words = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "login": NetworkLayerManager.LogIn(layer); break;
        case "logout": layer.LogOut(); break;
        case "host": layer.StartServer(); break;
        case "code": Game.Log("Server code: " + layer.GetServerCode()); break;
        case "list":
            if (layer.Matchmaker == null) { Game.Log("Not logged in"); break; }
            // The callback may run on a later frame; it replaces the stored list before printing
            // it.
            layer.Matchmaker.RequestLobbies(new MatchmakerFilters { FilterFull = true, FilterMismatchingVersions = true }, result =>
            {
                listed = result.Lobbies;
                Game.Log($"{listed.Length} lobbies");
                foreach (var lobby in listed)
                {
                    var l = lobby.Metadata.LobbyInfo;
                    Game.Log($"  {l.LobbyID}  {l.LobbyHostName}  code {l.LobbyCode}  players {l.PlayerCount}");
                }
            });
            break;
        case "join" when words.Length > 1: layer.JoinServerByCode(words[1]); break;
        case "joinid" when words.Length > 1:
            // Matches the ID as text; with no match, FirstOrDefault gives a default struct whose
            // Lobby is null.
            var found = listed.FirstOrDefault(x => x.Metadata.LobbyInfo.LobbyID.ToString() == words[1]);
            if (found.Lobby == null) Game.Log("No such lobby in the last list");
            else found.Metadata.CreateJoinDelegate(found.Lobby)?.Invoke();
            break;
        case "send" when words.Length > 2:
            // Any second word other than "reliable" picks the unreliable channel; the using block
            // disposes the message once the broadcast call returns.
            using (var message = NetMessage.Create(NativeMessageTag.Text, PlayerIDManager.LocalPlatformID, words[2]))
                layer.BroadcastMessage(words[1] == "reliable" ? NetworkChannel.Reliable : NetworkChannel.Unreliable, message);
            break;
        // A kick whose ID doesn't parse as ulong falls through to the help line.
        case "kick" when words.Length > 1 && ulong.TryParse(words[1], out var id): layer.DisconnectUser(id); break;
        case "leave": NetworkHelper.Disconnect(); break;
        // Logs out before returning, which ends the program.
        case "quit": layer.LogOut(); return;
        default: Game.Log("Commands: login, logout, host, code, list, join <code>, joinid <id>, send reliable|unreliable <text>, kick <id>, leave, quit"); break;
    }
}
