using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// For "if_not_clicked" effects: their amount counts only once nobody has clicked for the
	/// given time. This watches the time since the last click and has the values worked out
	/// again whenever that switches.
	/// </summary>
	public class NotClickedForTimerHandler : ActiveEffectHandler
	{
		private const float CheckInterval = 0.25f;

		private float time;
		private bool notClicked;
		private SimpleTimer timer = new SimpleTimer();

		public void Init(float time)
		{
			this.time = time;
		}

		protected override void AddEffect()
		{
			notClicked = controller.Area.TimeSinceLastClick >= time;
			timer.Start(CheckInterval, Check, true);
		}

		protected override void RemoveEffect()
		{
			timer.Stop();
		}

		private void Check()
		{
			bool nowNotClicked = controller.Area.TimeSinceLastClick >= time;
			if (nowNotClicked != notClicked)
			{
				notClicked = nowNotClicked;
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}
	}
}
