namespace Engine.Utilities
{
	/// <summary>
	/// Plays the game's sounds by id or name. This host has no audio output, so nothing is heard:
	/// the player only keeps the mute setting and the background music's state.
	/// </summary>
	public class SoundPlayer
	{
		private static volatile SoundPlayer _instance;
		private static object _lock = new object();

		public bool Muted;

		/// <summary>
		/// The looping background music.
		/// </summary>
		public Sound BGMusic = new Sound();

		private SoundPlayer()
		{
		}

		public static SoundPlayer Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new SoundPlayer();
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// pitchRange varies the pitch a little each time so repeats do not sound alike.
		/// </summary>
		public void PlaySound(int soundId, float volume = 1, bool pitchRange = false)
		{
		}

		public void PlaySound(string soundName, float volume = 1, bool pitchRange = false)
		{
		}
	}
}
