namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Sound ids the game screen plays by name.
	/// </summary>
	public static class Sounds
	{
		public const int AreaComplete = (int)CrusadersFile.Sounds.AreaComplete;
	}
}
