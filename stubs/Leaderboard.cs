// Stand-in for the Steam leaderboard library: a leaderboard's score table, asked for the entries of
// given users. Steam ranks every entry apart: by score, highest first, equal scores in table order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HeathenEngineering.SteamworksIntegration
{
    public struct UserData
    {
        public ulong id;

        public static UserData Get(ulong id) => new UserData { id = id };
    }

    public struct LeaderboardEntry
    {
        public int Rank;
        public int Score;
    }

    public class Leaderboard
    {
        public bool Valid;

        // The score table in upload order: Steam ID and score.
        public readonly List<KeyValuePair<ulong, int>> Scores = new List<KeyValuePair<ulong, int>>();

        public void GetEntries(UserData[] users, Action<LeaderboardEntry[], bool> callback)
        {
            var ranked = Scores.OrderByDescending(s => s.Value).ToList();
            var entries = new List<LeaderboardEntry>();
            foreach (var user in users)
            {
                int index = ranked.FindIndex(s => s.Key == user.id);
                if (index >= 0)
                {
                    entries.Add(new LeaderboardEntry { Rank = index + 1, Score = ranked[index].Value });
                }
            }
            callback(entries.ToArray(), false);
        }
    }

    public class LeaderboardManager : UnityEngine.MonoBehaviour
    {
        public Leaderboard leaderboard = new Leaderboard();
    }
}
