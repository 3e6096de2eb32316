// Stand-ins for the UnityEngine.SocialPlatforms interfaces (game centre users, achievements,
// scores) and the device's game-centre platform behind UnityEngine.Social. The platform answers
// "not signed in" unless the host sets Social.AllowSignIn; once signed in it keeps reported
// achievements and scores in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine.SocialPlatforms
{
    public enum UserState
    {
        Online = 0,
        OnlineAndAway = 1,
        OnlineAndBusy = 2,
        Offline = 3,
        Playing = 4
    }

    public enum UserScope
    {
        Global = 0,
        FriendsOnly = 1
    }

    public enum TimeScope
    {
        Today = 0,
        Week = 1,
        AllTime = 2
    }

    public interface IUserProfile
    {
        string userName { get; }
        string id { get; }
        bool isFriend { get; }
        UserState state { get; }
        Texture2D image { get; }
    }

    public interface ILocalUser : IUserProfile
    {
        void Authenticate(Action<bool> callback);
        void Authenticate(Action<bool, string> callback);
        void LoadFriends(Action<bool> callback);
        IUserProfile[] friends { get; }
        bool authenticated { get; }
        bool underage { get; }
    }

    public interface IAchievement
    {
        void ReportProgress(Action<bool> callback);
        string id { get; set; }
        double percentCompleted { get; set; }
        bool completed { get; }
        bool hidden { get; }
        DateTime lastReportedDate { get; }
    }

    public interface IAchievementDescription
    {
        string id { get; set; }
        string title { get; }
        Texture2D image { get; }
        string achievedDescription { get; }
        string unachievedDescription { get; }
        bool hidden { get; }
        int points { get; }
    }

    public interface IScore
    {
        void ReportScore(Action<bool> callback);
        string leaderboardID { get; set; }
        long value { get; set; }
        DateTime date { get; }
        string formattedValue { get; }
        string userID { get; }
        int rank { get; }
    }

    public interface ILeaderboard
    {
        string id { get; set; }
        IScore[] scores { get; }
        IScore localUserScore { get; }
        string title { get; }
        bool loading { get; }
        void LoadScores(Action<bool> callback);
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback);
        void ReportProgress(string achievementID, double progress, Action<bool> callback);
        void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback);
        void LoadAchievements(Action<IAchievement[]> callback);
        IAchievement CreateAchievement();
        void ReportScore(long score, string board, Action<bool> callback);
        void LoadScores(string leaderboardID, Action<IScore[]> callback);
        void ShowAchievementsUI();
        void ShowLeaderboardUI();
    }

    /// <summary>The device's game-centre user.</summary>
    public class LocalUser : ILocalUser
    {
        private bool signedIn;

        public string userName { get { return signedIn ? Social.SignedInUserName : "Uninitialized"; } }
        public string id { get { return signedIn ? Social.SignedInUserId : "0"; } }
        public bool isFriend { get { return false; } }
        public UserState state { get { return signedIn ? UserState.Online : UserState.Offline; } }
        public Texture2D image { get { return null; } }
        public IUserProfile[] friends { get { return new IUserProfile[0]; } }
        public bool authenticated { get { return signedIn; } }
        public bool underage { get { return false; } }

        public void Authenticate(Action<bool> callback)
        {
            signedIn = Social.AllowSignIn;
            Debug.Log("Social: sign-in " + (signedIn ? "succeeded as " + id : "failed (not signed in on this device)"));
            if (callback != null)
            {
                callback(signedIn);
            }
        }

        public void Authenticate(Action<bool, string> callback)
        {
            Authenticate(success =>
            {
                if (callback != null)
                {
                    callback(success, success ? null : "Not signed in");
                }
            });
        }

        public void LoadFriends(Action<bool> callback)
        {
            if (callback != null)
            {
                callback(signedIn);
            }
        }

        internal void SignOut()
        {
            signedIn = false;
        }
    }

    public class Achievement : IAchievement
    {
        public Achievement()
        {
        }

        public Achievement(string id, double percentCompleted)
        {
            this.id = id;
            this.percentCompleted = percentCompleted;
        }

        public string id { get; set; }
        public double percentCompleted { get; set; }
        public bool completed { get { return percentCompleted >= 100.0; } }
        public bool hidden { get { return false; } }
        public DateTime lastReportedDate { get; internal set; }

        public void ReportProgress(Action<bool> callback)
        {
            Social.ReportProgress(id, percentCompleted, callback);
        }
    }

    public class Score : IScore
    {
        public string leaderboardID { get; set; }
        public long value { get; set; }
        public DateTime date { get; internal set; }
        public string formattedValue { get { return value.ToString(); } }
        public string userID { get; internal set; }
        public int rank { get { return 1; } }

        public void ReportScore(Action<bool> callback)
        {
            Social.ReportScore(value, leaderboardID, callback);
        }
    }

    /// <summary>The game-centre platform as this host has it (see Social for the settings).</summary>
    public class Local : ISocialPlatform
    {
        private readonly LocalUser user = new LocalUser();
        private readonly Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();
        private readonly Dictionary<string, Score> scores = new Dictionary<string, Score>();

        public ILocalUser localUser { get { return user; } }

        /// <summary>Achievements reported while signed in (id to percent).</summary>
        public IDictionary<string, double> ReportedAchievements
        {
            get
            {
                Dictionary<string, double> result = new Dictionary<string, double>();
                foreach (KeyValuePair<string, Achievement> entry in achievements)
                {
                    result[entry.Key] = entry.Value.percentCompleted;
                }
                return result;
            }
        }

        /// <summary>Best score reported per leaderboard while signed in.</summary>
        public IDictionary<string, long> ReportedScores
        {
            get
            {
                Dictionary<string, long> result = new Dictionary<string, long>();
                foreach (KeyValuePair<string, Score> entry in scores)
                {
                    result[entry.Key] = entry.Value.value;
                }
                return result;
            }
        }

        public void LoadUsers(string[] userIDs, Action<IUserProfile[]> callback)
        {
            if (callback != null)
            {
                callback(new IUserProfile[0]);
            }
        }

        public void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            bool ok = user.authenticated;
            if (ok)
            {
                Achievement a;
                if (!achievements.TryGetValue(achievementID, out a))
                {
                    a = new Achievement(achievementID, 0);
                    achievements[achievementID] = a;
                }
                a.percentCompleted = Math.Max(a.percentCompleted, progress);
                a.lastReportedDate = DateTime.Now;
                Debug.Log("Social: achievement " + achievementID + " at " + progress + "%");
            }
            if (callback != null)
            {
                callback(ok);
            }
        }

        public void LoadAchievementDescriptions(Action<IAchievementDescription[]> callback)
        {
            if (callback != null)
            {
                callback(new IAchievementDescription[0]);
            }
        }

        public void LoadAchievements(Action<IAchievement[]> callback)
        {
            List<IAchievement> result = new List<IAchievement>();
            if (user.authenticated)
            {
                result.AddRange(achievements.Values);
            }
            if (callback != null)
            {
                callback(result.ToArray());
            }
        }

        public IAchievement CreateAchievement()
        {
            return new Achievement();
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            bool ok = user.authenticated;
            if (ok)
            {
                Score s;
                if (!scores.TryGetValue(board, out s) || s.value < score)
                {
                    s = new Score { leaderboardID = board, value = score, date = DateTime.Now, userID = user.id };
                    scores[board] = s;
                }
                Debug.Log("Social: score " + score + " on " + board);
            }
            if (callback != null)
            {
                callback(ok);
            }
        }

        public void LoadScores(string leaderboardID, Action<IScore[]> callback)
        {
            Score s;
            IScore[] result = user.authenticated && scores.TryGetValue(leaderboardID, out s) ? new IScore[] { s } : new IScore[0];
            if (callback != null)
            {
                callback(result);
            }
        }

        public void ShowAchievementsUI()
        {
            Debug.Log("Social: achievements screen (not shown by this host)");
        }

        public void ShowLeaderboardUI()
        {
            Debug.Log("Social: leaderboard screen (not shown by this host)");
        }
    }
}
