namespace CrusadersGame.Actions
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Something that happens to the running game at once (a time warp, a gold spend, an
	/// ability, a timed heal, ...). Execute returns false when it could not happen.
	/// </summary>
	public interface GameAction
	{
		bool Execute(CrusadersGameController controller);
	}
}
