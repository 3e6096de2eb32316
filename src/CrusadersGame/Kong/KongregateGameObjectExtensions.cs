namespace CrusadersGame.Kong
{
    /// <summary>
    /// Reads the portal account that is signed in on the SDK's scene object, in the shape the link
    /// handler keeps (user id, auth token and name).
    /// </summary>
    public static class KongregateGameObjectExtensions
    {
        public static KongAccountInfo GetCurrentAccountInfo(this KongregateGameObject kong)
        {
            return new KongAccountInfo
            {
                KongUserID = kong.UserID,
                AuthToken = kong.AuthToken,
                Name = kong.Username
            };
        }
    }
}
