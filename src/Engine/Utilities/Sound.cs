namespace Engine.Utilities
{
	/// <summary>
	/// A sound that keeps playing until stopped, such as the background music; also names the
	/// engine's own sounds for SoundPlayer.PlaySound.
	/// </summary>
	public class Sound
	{
		public const string Achivement = "Achievement";

		public bool Playing;

		public void Stop()
		{
			Playing = false;
		}
	}
}
