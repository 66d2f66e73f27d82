// Stand-in for the game: the lobby browser, its entries, the player's Steam lobby state and the
// settings object that holds the leaderboard manager. Patched methods are never inlined, so that
// every call reaches a patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HeathenEngineering.SteamworksIntegration;
using Steamworks;
using UnityEngine;

public class LobbiesListManager : MonoBehaviour
{
    public static LobbiesListManager Instance;

    // The browser's list panel.
    public GameObject lobbyListContent;
    public List<GameObject> listOfLobbies = new List<GameObject>();

    private void Awake()
    {
        Instance = this;
        lobbyListContent = new GameObject("lobbyListContent");
        lobbyListContent.transform.SetParent(transform);
        lobbyListContent.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetListOfLobbies()
    {
        foreach (var lobby in listOfLobbies)
        {
            Object.Destroy(lobby);
        }
        listOfLobbies.Clear();
        foreach (var lobby in SteamMatchmaking.Lobbies.ToArray())
        {
            DisplayLobbyWithData(lobby.Id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayLobbyWithData(CSteamID lobbyID)
    {
        var lobby = new GameObject("LobbyDataEntry");
        lobby.transform.SetParent(lobbyListContent.transform);
        var entry = lobby.AddComponent<LobbyDataEntry>();
        entry.lobbyID = lobbyID;
        entry.lobbyName = SteamMatchmaking.GetLobbyData(lobbyID, "name");
        listOfLobbies.Add(lobby);
        entry.RenderLobby();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTooltipText(CSteamID lobbyID)
    {
        return "Mid Match: " + SteamMatchmaking.GetLobbyData(lobbyID, "MidMatch")
            + "\nUsing Swapper: " + SteamMatchmaking.GetLobbyData(lobbyID, "UsingCustomSwapper")
            + "\nUsing Randomizer: " + SteamMatchmaking.GetLobbyData(lobbyID, "UsingRandomizer")
            + "\nUsing Outlines: " + SteamMatchmaking.GetLobbyData(lobbyID, "UsingOutlines")
            + "\nFriendly Fire: " + SteamMatchmaking.GetLobbyData(lobbyID, "UsingFriendlyFire")
            + "\nBanned Players: " + SteamMatchmaking.GetLobbyData(lobbyID, "BannedPlayerCount");
    }
}

public class LobbyDataEntry : MonoBehaviour
{
    public CSteamID lobbyID;
    public string lobbyName;
    public Label lobbyNameText = new Label();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderLobby()
    {
        lobbyNameText.text = lobbyName;
    }
}

// The text shown on screen for an entry.
public class Label
{
    public string text;
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;

    public bool inSteamLobby;
    public bool findingQuickMatchLobby;

    private void Awake()
    {
        Instance = this;
    }
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;

    private LeaderboardManager leaderboardManager;

    private void Awake()
    {
        Instance = this;
        leaderboardManager = GetComponent<LeaderboardManager>();
    }
}
