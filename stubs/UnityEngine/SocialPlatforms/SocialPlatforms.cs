// Stand-ins for the UnityEngine.SocialPlatforms interfaces behind UnityEngine.Social (the local
// game-centre user and achievements), with the device's implementation of them.
using System;

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        string id { get; }
        bool authenticated { get; }
        void Authenticate(Action<bool> callback);
    }

    public interface IAchievement
    {
        string id { get; }
        double percentCompleted { get; set; }
    }

    /// <summary>The device's game-centre user; id "0" until signed in, as in Unity.</summary>
    internal sealed class LocalUser : ILocalUser
    {
        private bool signedIn;

        public string id { get { return signedIn ? Social.SignedInUserId : "0"; } }

        public bool authenticated { get { return signedIn; } }

        public void Authenticate(Action<bool> callback)
        {
            signedIn = Social.AllowSignIn;
            Debug.Log("Social: sign-in " + (signedIn ? "succeeded as " + id : "failed (not signed in on this device)"));
            callback(signedIn);
        }
    }

    internal sealed class Achievement : IAchievement
    {
        public Achievement(string id)
        {
            this.id = id;
        }

        public string id { get; private set; }

        public double percentCompleted { get; set; }
    }
}
