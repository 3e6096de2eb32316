namespace CrusadersGame.Abilities
{
	using CrusadersGame.GameScreen;
	using Engine.Utilities;

	/// <summary>
	/// "clicks_per_seconds,N": clicks the monsters automatically N times a second (raised by the
	/// ability's bonus) for the ability's duration.
	/// </summary>
	public class ClicksPerSecondAbility : Ability
	{
		private SimpleTimer clickTimer = new SimpleTimer();
		private SimpleTimer durationTimer = new SimpleTimer();
		private CrusadersGameController controller;

		public override bool Execute(CrusadersGameController controller)
		{
			this.controller = controller;

			double clicksPerSecond = GetParam(0, 10) * Bonus;
			float duration = Duration;
			if (clicksPerSecond <= 0 || duration <= 0)
			{
				return false;
			}

			clickTimer.Start((float)(1 / clicksPerSecond), Click, true);
			durationTimer.Start(duration, Finished);
			return true;
		}

		private void Click()
		{
			controller.Area.DoAutoClick();
		}

		private void Finished()
		{
			clickTimer.Stop();
			durationTimer.Stop();
			Done();
		}
	}
}
