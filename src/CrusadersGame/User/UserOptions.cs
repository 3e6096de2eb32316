using System.Collections.Generic;
using Engine.Utilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// The user's settings, read from the "options" of the user details and written back with
	/// every save. Keys that are absent keep their current values.
	/// </summary>
	public static class UserOptions
	{
		public static bool Sound = true;
		public static bool Music = true;
		public static bool AutoPause = false;
		public static bool AutoProgress = true;
		public static bool SkipChestDrop = false;
		public static bool ChatEnabled = false;
		/// <summary>
		/// Graphics quality handed to GameSettings.SetGameQuality.
		/// </summary>
		public static int Quality = 1;

		public static void Load(Dictionary<string, object> options)
		{
			if (options.ContainsKey("sound"))
				Sound = SafeRead.Bool(options, "sound");
			if (options.ContainsKey("music"))
				Music = SafeRead.Bool(options, "music");
			if (options.ContainsKey("auto_pause"))
				AutoPause = SafeRead.Bool(options, "auto_pause");
			if (options.ContainsKey("auto_progress"))
				AutoProgress = SafeRead.Bool(options, "auto_progress");
			if (options.ContainsKey("skip_chest_drop"))
				SkipChestDrop = SafeRead.Bool(options, "skip_chest_drop");
			if (options.ContainsKey("chat_enabled"))
				ChatEnabled = SafeRead.Bool(options, "chat_enabled");
			if (options.ContainsKey("quality"))
				Quality = SafeRead.Int(options, "quality");
		}

		public static Dictionary<string, object> GetSaveData()
		{
			Dictionary<string, object> options = new Dictionary<string, object>();
			options["sound"] = Sound;
			options["music"] = Music;
			options["auto_pause"] = AutoPause;
			options["auto_progress"] = AutoProgress;
			options["skip_chest_drop"] = SkipChestDrop;
			options["chat_enabled"] = ChatEnabled;
			options["quality"] = Quality;
			return options;
		}
	}
}
