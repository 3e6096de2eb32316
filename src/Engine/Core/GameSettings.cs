namespace Engine.Core
{
	using UnityEngine;
	using Engine.Display;

	/// <summary>
	/// Process-wide settings: the screen size in camera units, the signed-in user's identity, the
	/// platform, the language and the server roots. WebRoot starts as the address the scene gives
	/// the game and moves when the server names another play server.
	/// </summary>
	public static class GameSettings
	{
		public const int IOS_DEVICE = 1;
		public const int ANDROID_DEVICE = 2;

		/// <summary>
		/// Development build: the loading screen names the server and the admin options show.
		/// </summary>
		public static bool ADMIN = false;

		public static int ScreenWidth;
		public static int ScreenHeight;

		/// <summary>
		/// The scene's camera; set by Game when it starts.
		/// </summary>
		public static OrthoCamera Camera;

		public static int UserID;
		public static int UnlinkedUserID;
		public static string Hash = string.Empty;
		public static long InstanceID;
		public static string SocialLocalUserId = string.Empty;

		/// <summary>
		/// 1 is English; see Language.
		/// </summary>
		public static int LanguageID = (int)Language.English;

		public static string WebRoot = string.Empty;
		public static string AnalyticsRoot = string.Empty;
		public static string AssetRoot = string.Empty;

		public static string SupportLinkURL = string.Empty;
		public static string RateURLIOS = string.Empty;
		public static string RateURLAndroid = string.Empty;
		public static string RateForumURL = string.Empty;

		public static string IosAppAdKey = string.Empty;
		public static string AndroidAppAdKey = string.Empty;

		/// <summary>
		/// Played in the web portal's page rather than on a device.
		/// </summary>
		public static bool IsKongregate = false;

		public static int GameQuality;

		/// <summary>
		/// The device identity sent to the server. It is kept in PlayerPrefs so the device signs in
		/// as the same user on every run; empty until the first sign-in stores it.
		/// </summary>
		public static string PlatformID
		{
			get { return PlayerPrefs.GetString("PlatformID", string.Empty); }
			set
			{
				PlayerPrefs.SetString("PlatformID", value);
				PlayerPrefs.Save();
			}
		}

		/// <summary>
		/// The platform number sent to the server as platform_id; 0 off the two device platforms.
		/// </summary>
		public static int Platform
		{
			get
			{
				if (Application.platform == RuntimePlatform.Android)
					return ANDROID_DEVICE;
				if (Application.platform == RuntimePlatform.IPhonePlayer)
					return IOS_DEVICE;
				return 0;
			}
		}

		public static bool IsMobileDevice
		{
			get { return Platform != 0; }
		}

		public static void SetGameQuality(int quality)
		{
			GameQuality = quality;
		}
	}
}
