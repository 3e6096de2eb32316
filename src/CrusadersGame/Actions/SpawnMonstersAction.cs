namespace CrusadersGame.Actions
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Brings a group of monsters of the current area onto the screen at once.
	/// </summary>
	public class SpawnMonstersAction : GameAction
	{
		private int count;

		public SpawnMonstersAction(int count)
		{
			this.count = count;
		}

		public bool Execute(CrusadersGameController controller)
		{
			controller.Area.SpawnRandomMonsterGroup(count);
			return true;
		}
	}
}
