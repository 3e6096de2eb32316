namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// The map as the condensed top bar shows it, at the right end of the bar; the top bar places
	/// it from its width.
	/// </summary>
	class CondensedMapDisplay : MapDisplay
	{
		public CondensedMapDisplay(CrusadersGameController gameController) : base(gameController)
		{
		}

		public int GetWidth()
		{
			return (int)Width;
		}
	}
}
