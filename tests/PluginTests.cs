/*
 * Starts the example host with data lines, plays console commands through Program.Run and compares
 * the captured console text with the expected list, tooltip or log lines. The constructor empties
 * the static Steam lists and the plugin's rank cache. Dispose quits, which destroys the plugin's
 * object, so each test's Program.Start loads a fresh plugin. Settings change through set, which
 * goes through the same text parsing as the settings file.
 */
using System;
using System.IO;
using MatchFilter;
using Steamworks;
using Xunit;

// Harmony patches, the plugin's caches and the Steam stand-in are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the example's commands on the plugin as the example loads it.
public class PluginTests : IDisposable
{
    public PluginTests()
    {
        // Read only appends to these static lists, so without clearing them each test would also
        // see the lobbies and friends of earlier tests.
        SteamMatchmaking.Lobbies.Clear();
        SteamFriends.Friends.Clear();
        // Tests reuse host IDs such as 11 with different scores, so ranks cached by an earlier
        // test would leak into this one.
        Plugin.CachedHostRanks.Clear();
    }

    public void Dispose()
    {
        Program.Run("quit");
    }

    private static string Run(params string[] commands)
    {
        var output = new StringWriter();
        // Each call swaps in a fresh writer, so the returned text holds only what these commands
        // printed.
        Console.SetOut(output);
        foreach (var command in commands)
        {
            Program.Run(command);
        }
        return output.ToString();
    }

    [Fact]
    public void Load_BindsTheSettingsFileAndPatchesTheList()
    {
        // The file must exist before Start, because ConfigFile reads it once, in BaseUnityPlugin's
        // constructor.
        string path = $"BepInEx/config/{Plugin.PLUGIN_GUID}.cfg";
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(path, "[2. Lobby Filters]\nMidMatch = No\n");
        try
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Program.Start("lobby 1 1/4 name=Mid;MidMatch=true", "lobby 2 1/4 name=Waiting");
            Assert.Contains("[Info:MatchFilter] [MatchFilter] Plugin initialized successfully (version 1.2.0)!", output.ToString());
            // MidMatch = No, taken from the file, keeps lobby 1 (MidMatch=true) out of the first
            // listing.
            Assert.Equal("2 Waiting\n", Run("open"));
        }
        finally
        {
            // Deleted even when an assert fails, so later tests bind their default settings.
            File.Delete(path);
        }
    }

    [Fact]
    public void Filter_EachFlagOptionKeepsFailingLobbiesOutOfTheList()
    {
        Program.Start("lobby 1 1/4 name=Mid;MidMatch=true", "lobby 2 1/4 name=Swap;UsingCustomSwapper=true",
            "lobby 3 1/4 name=Rand;UsingRandomizer=True", "lobby 4 1/4 name=Out;UsingOutlines=true",
            "lobby 5 1/4 name=Ff;UsingFriendlyFire=true", "lobby 6 1/4 name=Plain");
        // With default settings all six lobbies show, in Steam's order.
        Assert.Equal("1 Mid\n2 Swap\n3 Rand\n4 Out\n5 Ff\n6 Plain\n", Run("open"));
        Run("set FilterMidMatch No", "set FilterSwapper No", "set FilterRandomizer No", "set FilterOutlines No", "set FilterFriendlyFire No");
        // Only the lobby with none of the flags is left, and Single checks that the dropped
        // lobbies are not kept as hidden entries either.
        Assert.Equal("6 Plain\n", Run("list"));
        Assert.Single(LobbiesListManager.Instance.listOfLobbies);
        // Yes keeps only lobbies that have the flag; list alone shows the change, so a setting
        // change rebuilds the panel without open.
        Run("set FilterMidMatch Yes");
        Assert.Equal("1 Mid\n", Run("list"));
    }

    [Fact]
    public void Filter_CountLimitsFullLobbiesAndDisabledMod()
    {
        // Lobby 2's kick count "many" is not a number, and lobby 4 has 5 members against a limit
        // of 0.
        Program.Start("lobby 1 1/4 name=Kicker;HostKickCount=1", "lobby 2 1/4 name=Odd;HostKickCount=many;BannedPlayerCount=1",
            "lobby 3 4/4 name=Full", "lobby 4 5/0 name=NoLimit");
        Assert.Equal("1 Kicker\n2 Odd\n3 Full\n4 NoLimit\n", Run("open"));
        Run("set MaxHostKicks 0");
        // With at most 0 kicks, lobby 1 (1 kick) drops, while lobby 2 with its unreadable count
        // stays.
        Assert.Equal("2 Odd\n3 Full\n4 NoLimit\n", Run("list"));
        Run("set MaxHostBans 0", "set HideFullLobbies true");
        // Lobby 2 (1 ban) and the 4/4 lobby drop; lobby 4, with a limit of 0, is not treated as
        // full.
        Assert.Equal("4 NoLimit\n", Run("list"));
        Run("set ModEnabled false");
        // Turning the mod off brings back every lobby despite the filters that are still set.
        Assert.Equal("1 Kicker\n2 Odd\n3 Full\n4 NoLimit\n", Run("list"));
    }

    [Fact]
    public void Friends_LobbyOfAFriendShowsDespiteEveryFilter()
    {
        Program.Start("lobby 1 4/4 name=Pal;HostAddress=11;MidMatch=true;HostKickCount=3", "lobby 2 1/4 name=Stranger;HostAddress=12;MidMatch=true", "friend 11");
        Run("open", "set FilterMidMatch No", "set MaxHostKicks 0", "set HideFullLobbies true");
        // Pal is full, mid-match and over the kick limit, yet shows because host 11 is a friend;
        // 11 has no score, hence "(Unranked)".
        Assert.Equal("1 Pal (Unranked)\n", Run("list"));
        Run("set AlwaysShowFriendsLobbies false");
        // Without the friend exception Pal fails the same filters, so the list is empty.
        Assert.Equal("", Run("list"));
    }

    [Fact]
    public void RankInNames_RankedUnrankedAndUnnamedLobbies()
    {
        Program.Start("lobby 1 1/4 name=Top;HostAddress=11", "lobby 2 1/4 name=New;HostAddress=12", "lobby 3 1/4 HostAddress=13",
            "score 13 50", "score 11 700");
        // Scores 700 for host 11 and 50 for host 13 rank them #1 and #2; host 12 has no score and
        // goes last as "(Unranked)"; lobby 3 has no name and shows as "Empty".
        string ranked = "1 Top #1 (700)\n3 Empty #2 (50)\n2 New (Unranked)\n";
        Assert.Equal(ranked, Run("open"));
        Run("set ShowHostRankInLobbyName false");
        // Names go back to the raw lobby data, so nameless lobby 3 prints an empty name, but the
        // score order 1, 3, 2 stays.
        Assert.Equal("1 Top\n3 \n2 New\n", Run("list"));
        Run("set ShowHostRankInLobbyName true");
        Assert.Equal(ranked, Run("list"));
    }

    [Fact]
    public void RankInNames_EntryShownBeforeTheLeaderboardIsValidGetsItsRankOnALaterFrame()
    {
        Program.Start("lobby 1 1/4 name=Top;HostAddress=11", "score 11 700");
        var leaderboard = Plugin.GetLeaderboardManager().leaderboard;
        // Makes the lookup fail at open, so the entry first shows its plain name.
        leaderboard.Valid = false;
        Assert.Equal("1 Top\n", Run("open"));
        leaderboard.Valid = true;
        // Once the leaderboard is valid again, one frame (0.02 s) is enough to add the rank to the
        // entry already on screen.
        Assert.Equal("1 Top #1 (700)\n", Run("wait 0.02", "list"));
    }

    [Fact]
    public void Sort_HighestHostScoreFirstOnScreen()
    {
        Program.Start("lobby 1 1/4 name=Low;HostAddress=11", "lobby 2 1/4 name=High;HostAddress=12", "lobby 3 1/4 name=Mid;HostAddress=13",
            "score 11 100", "score 12 300", "score 13 200");
        // Scores 100, 300 and 200 put lobby 2 first and lobby 1 last, against Steam's order 1, 2,
        // 3.
        Assert.Equal("2 High #1 (300)\n3 Mid #2 (200)\n1 Low #3 (100)\n", Run("open"));
    }

    [Fact]
    public void Sort_TiesByRankThenUnrankedThenNotFetchedThenNoHost()
    {
        // Hosts 11 and 12 tie at 100, and 11 comes first in the score table; lobby 4 is filtered
        // out at first, and lobby 5 has no HostAddress.
        Program.Start("lobby 5 1/4 name=NoHost", "lobby 4 1/4 name=Later;HostAddress=14;MidMatch=true", "lobby 1 1/4 name=Second;HostAddress=12",
            "lobby 2 1/4 name=First;HostAddress=11", "lobby 3 1/4 name=Nobody;HostAddress=13", "score 11 100", "score 12 100");
        Run("set FilterMidMatch No");
        // In the tie, 11 ranks #1, so First precedes Second although Steam lists Second earlier;
        // unranked Nobody follows, and NoHost comes last.
        Assert.Equal("2 First #1 (100)\n1 Second #2 (100)\n3 Nobody (Unranked)\n5 NoHost\n", Run("open"));
        Plugin.GetLeaderboardManager().leaderboard.Valid = false;
        Run("set FilterMidMatch Any");
        // Lobby 4 shows after the leaderboard turns invalid, so it has no rank text and sits
        // between the unranked and the host-less lobbies.
        Assert.Equal("2 First #1 (100)\n1 Second #2 (100)\n3 Nobody (Unranked)\n4 Later\n5 NoHost\n", Run("list"));
    }

    [Fact]
    public void Tooltip_RebuiltWithYesNoCountsFriendAndRank()
    {
        // Lobby 1 is a friend's, with kicks, bans and a score; lobby 2 has a negative ban count
        // and no score.
        Program.Start("lobby 1 1/4 name=A;HostAddress=11;MidMatch=true;UsingOutlines=true;HostKickCount=2;BannedPlayerCount=3",
            "lobby 2 1/4 name=B;HostAddress=12;BannedPlayerCount=-1", "friend 11", "score 11 900");
        Run("open");
        Assert.Equal("Mid Match: Yes\nUsing Swapper: No\nUsing Randomizer: No\nUsing Outlines: Yes\nFriendly Fire: No\n"
            + "Host Kicks: 2\nHost Bans: 3\nSteam Friend: Yes\nHost Rank: #1\nHost Score: 900\n", Run("hover 1"));
        // A ban count of -1 shows as 0, a non-friend gets no Steam Friend line, and an unranked
        // host gets no score line.
        Assert.EndsWith("Host Bans: 0\nHost Rank: Unranked\n", Run("hover 2"));
        Run("set FormatTooltipYesNo false");
        // With formatting off, the game's own tooltip returns: raw values, empty text for missing
        // keys, and no kick, friend or rank lines.
        Assert.Equal("Mid Match: true\nUsing Swapper: \nUsing Randomizer: \nUsing Outlines: true\nFriendly Fire: \nBanned Players: 3\n", Run("hover 1"));
    }

    [Fact]
    public void AutoRefresh_RequestsTheListAFullIntervalAfterOpening()
    {
        Program.Start();
        Run("open");
        Program.Read("lobby 1 1/4 name=A");
        // 4.9 s is 294 frames, still short of the 5 s interval, so lobby 1, added after open, is
        // not fetched yet.
        Assert.Equal("", Run("wait 4.9", "list"));
        // 0.2 s more makes 306 frames, past 5 s: the refresh logs the 0 visible lobbies it saw and
        // fetches lobby 1.
        Assert.Equal("[Debug:MatchFilter] [MatchFilter] Auto-refreshing browse lobby list (visible lobbies: 0, interval 5.0s)...\n1 A\n", Run("wait 0.2", "list"));
    }

    [Fact]
    public void AutoRefresh_PausesWhileALobbyShowsInASteamLobbyAfterAManualRefreshAndWhenOff()
    {
        Program.Start("lobby 1 1/4 name=A");
        Run("open");
        Program.Read("lobby 2 1/4 name=B");
        // Lobby B is not fetched after 6 s, because the list already shows lobby A.
        Assert.Equal("1 A\n", Run("wait 6", "list"));
        // The setting change refreshes the list at once and picks up B, then join enters a Steam
        // lobby.
        Run("set AutoRefreshOnlyWhenEmpty false", "join");
        Program.Read("lobby 3 1/4 name=C");
        // In a Steam lobby no refresh runs, so C stays out after 6 s.
        Assert.Equal("1 A\n2 B\n", Run("wait 6", "list"));
        // Leaving, then opening, refreshes by hand and restarts the interval from the open.
        Run("leave", "wait 3", "open");
        Program.Read("lobby 4 1/4 name=D");
        // 4 s after the manual refresh is short of the interval, so D is not shown yet.
        Assert.Equal("1 A\n2 B\n3 C\n", Run("wait 4", "list"));
        // At 5.1 s after the open the automatic refresh fetches D.
        Assert.EndsWith("4 D\n", Run("wait 1.1", "list"));
        Run("set AutoRefreshEnabled false");
        Program.Read("lobby 5 1/4 name=E");
        // With auto-refresh off, E never appears.
        Assert.EndsWith("4 D\n", Run("wait 6", "list"));
    }

    [Fact]
    public void LiveSettings_RefreshWithTheNewFiltersAndResortInPlace()
    {
        Program.Start("lobby 1 1/4 name=Low;HostAddress=11;MidMatch=true", "lobby 2 1/4 name=High;HostAddress=12", "score 11 100", "score 12 200");
        Assert.Equal("2 High #1 (200)\n1 Low #2 (100)\n", Run("open"));
        // The filter change alone refreshes the list and drops Low, which is mid-match.
        Run("set FilterMidMatch No");
        Assert.Equal("2 High #1 (200)\n", Run("list"));
        // Without score sorting, lobbies keep Steam's order, but their ranks still show.
        Run("set FilterMidMatch Any", "set SortByScore false", "open");
        Assert.Equal("1 Low #2 (100)\n2 High #1 (200)\n", Run("list"));
        // Lobby 3 exists in Steam but is added after the last fetch.
        Program.Read("lobby 3 1/4 name=Top;HostAddress=13");
        Run("set SortByScore true");
        // Turning sorting back on reorders the shown entries without fetching, so Top does not
        // appear.
        Assert.Equal("2 High #1 (200)\n1 Low #2 (100)\n", Run("list"));
    }

    [Fact]
    public void Unload_RemovesThePatchesAndStopsListeningToSettings()
    {
        Program.Start("lobby 1 1/4 name=Mid;HostAddress=11;MidMatch=true", "score 11 5");
        // Quit destroys the plugin before a new open.
        Run("set FilterMidMatch No", "quit");
        // Mid shows despite FilterMidMatch No and without its rank, so the quit plugin no longer
        // filters or renames entries.
        Assert.Equal("1 Mid\n", Run("open"));
        Program.Read("lobby 2 1/4 name=New");
        // This setting change after quit does not refresh the list, so New stays out.
        Run("set FilterMidMatch Any");
        Assert.Equal("1 Mid\n", Run("list"));
    }
}
