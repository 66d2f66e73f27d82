// The host's part: builds the game's objects, fills Steam and the leaderboard from a data file, loads
// the plugin as BepInEx does, then plays the player's commands from standard input.
using System;
using System.IO;
using BepInEx.Configuration;
using HeathenEngineering.SteamworksIntegration;
using MatchFilter;
using Steamworks;
using UnityEngine;

/// <summary>
/// The game's score table: Read appends to it, and Start marks it valid only after every data line
/// is read.
/// </summary>
public static class Program
{
    private static Leaderboard _leaderboard;
    /// <summary>
    /// Holds the plugin; quit destroys it, which sends OnDestroy to the plugin's behaviour.
    /// </summary>
    private static GameObject _manager;

    public static void Main(string[] args)
    {
        // args[0] names the data file, whose lines Start feeds to Read before the plugin is added.
        Start(File.ReadAllLines(args[0]));
        // The end of input quits as "quit" does.
        while (Run(Console.ReadLine() ?? "quit"))
        {
        }
    }

    public static void Start(params string[] data)
    {
        var game = new GameObject("Game");
        // LeaderboardManager goes on before Settings, because AddComponent runs Awake at once and
        // Settings' Awake fetches the manager with GetComponent.
        _leaderboard = game.AddComponent<LeaderboardManager>().leaderboard;
        game.AddComponent<Settings>();
        game.AddComponent<SteamLobby>();
        game.AddComponent<LobbiesListManager>();
        foreach (var line in data)
        {
            Read(line);
        }
        _leaderboard.Valid = true;

        _manager = new GameObject("BepInEx_Manager");
        // Added last, on an object of its own, so the game's singletons, lobbies and scores
        // already exist when AddComponent wakes the plugin.
        _manager.AddComponent<Plugin>();
    }

    // One line of the data file: a lobby, a friend or a leaderboard score.
    public static void Read(string line)
    {
        // Text after '#' is dropped and at most four parts are kept, so the last one, the lobby
        // data, may hold spaces: "lobby 3 1/4 name=Top;HostAddress=13" gives lobby, 3, 1/4 and the
        // pair list; a blank line matches no case.
        string[] parts = line.Split('#')[0].Trim().Split(' ', 4);
        switch (parts[0])
        {
            case "lobby":
                string[] members = parts[2].Split('/');
                // "1/4" gives 1 member out of a limit of 4.
                var lobby = new Lobby { Id = (CSteamID)ulong.Parse(parts[1]), Members = int.Parse(members[0]), MemberLimit = int.Parse(members[1]) };
                foreach (var pair in parts.Length > 3 ? parts[3].Split(';') : new string[0])
                {
                    string[] keyValue = pair.Split('=', 2);
                    // A pair without '=' stores its key with an empty value; a repeated key keeps
                    // the last value.
                    lobby.Data[keyValue[0].Trim()] = keyValue.Length > 1 ? keyValue[1].Trim() : "";
                }
                SteamMatchmaking.Lobbies.Add(lobby);
                break;
            case "friend":
                SteamFriends.Friends.Add(ulong.Parse(parts[1]));
                break;
            case "score":
                // Scores keep file order, which Leaderboard.GetEntries relies on to order equal
                // scores.
                _leaderboard.Scores.Add(new System.Collections.Generic.KeyValuePair<ulong, int>(ulong.Parse(parts[1]), int.Parse(parts[2])));
                break;
        }
    }

    // Plays one command; false once the player quits.
    public static bool Run(string command)
    {
        // At most three parts, so the value given to set keeps its spaces.
        string[] parts = command.Trim().Split(' ', 3);
        var browser = LobbiesListManager.Instance;
        switch (parts[0])
        {
            case "open":
                browser.lobbyListContent.SetActive(true);
                // Rebuilds the panel's entries from the Steam lobby list, then prints them as list
                // does.
                browser.GetListOfLobbies();
                return Run("list");
            case "close":
                browser.lobbyListContent.SetActive(false);
                break;
            case "list":
                var content = browser.lobbyListContent.transform;
                // Entries print in their sibling order under the panel, so any reordering of the
                // entries shows here.
                for (int i = 0; i < content.childCount; i++)
                {
                    var entry = content.GetChild(i).GetComponent<LobbyDataEntry>();
                    Console.WriteLine($"{entry.lobbyID} {entry.lobbyNameText.text}");
                }
                break;
            case "hover":
                // TrimEnd drops the tooltip's trailing newline, if it has one.
                Console.WriteLine(browser.GetTooltipText((CSteamID)ulong.Parse(parts[1])).TrimEnd());
                break;
            case "wait":
                // Seconds become 60 Hz frames, rounded: wait 0.02 runs one frame (1.2 rounds to
                // 1), and wait 4.9 runs 294.
                for (int frames = (int)Math.Round(float.Parse(parts[1]) * 60); frames > 0; frames--)
                {
                    Engine.RunFrame(1f / 60f);
                }
                break;
            // "set Name Text": Name must be a public static field of Plugin that holds a config
            // entry; the text is parsed as the settings file would be, which raises SettingChanged
            // when the value changes.
            case "set":
                ((ConfigEntryBase)typeof(Plugin).GetField(parts[1]).GetValue(null)).SetSerializedValue(parts[2]);
                break;
            case "join":
            case "leave":
                // Only flips the game's in-lobby flag; no lobby is entered.
                SteamLobby.Instance.inSteamLobby = parts[0] == "join";
                break;
            case "quit":
                // Destroy returns early on an object that is already destroyed, so a second quit
                // does nothing more.
                UnityEngine.Object.Destroy(_manager);
                return false;
            default:
                Console.WriteLine($"Unknown command: {command}");
                break;
        }
        return true;
    }
}
