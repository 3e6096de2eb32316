// Stand-in for UnityEngine.Social (the device's game centre). Sign-in fails unless the host sets
// Social.AllowSignIn; the signed-in player is Social.SignedInUserId. While signed in, reported
// achievements are kept in memory (LoadAchievements returns them); otherwise every report
// answers false and LoadAchievements returns none.
using System;
using System.Collections.Generic;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
    public static class Social
    {
        private static readonly LocalUser user = new LocalUser();
        private static readonly Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();

        /// <summary>Host setting: whether the device's game-centre sign-in succeeds (default false).</summary>
        public static bool AllowSignIn { get; set; }

        /// <summary>Host setting: the signed-in player's id.</summary>
        public static string SignedInUserId { get; set; } = "G:1000000001";

        public static ILocalUser localUser { get { return user; } }

        public static void LoadAchievements(Action<IAchievement[]> callback)
        {
            List<IAchievement> result = new List<IAchievement>();
            if (user.authenticated)
            {
                result.AddRange(achievements.Values);
            }
            callback(result.ToArray());
        }

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
        {
            if (user.authenticated)
            {
                Achievement a;
                if (!achievements.TryGetValue(achievementID, out a))
                {
                    a = new Achievement(achievementID);
                    achievements[achievementID] = a;
                }
                a.percentCompleted = Math.Max(a.percentCompleted, progress);
                Debug.Log("Social: achievement " + achievementID + " at " + progress + "%");
            }
            callback(user.authenticated);
        }

        public static void ReportScore(long score, string board, Action<bool> callback)
        {
            if (user.authenticated)
            {
                Debug.Log("Social: score " + score + " on " + board);
            }
            callback(user.authenticated);
        }
    }
}
