namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Ids of the game's own sounds, as the sound defines number them.
	/// </summary>
	public static class CrusadersFile
	{
		public enum Sounds
		{
			SwordSlash = 2,
			Tickle0 = 4,
			Tickle1 = 6,
			Tickle2 = 8,
			Tickle3 = 10,
			ThunderSmall = 14,
			AreaComplete = 15,
		}
	}
}
