namespace CrusadersGame.Actions
{
	using CrusadersGame.GameScreen;
	using Engine.Core;
	using Engine.Utilities;
	using UnityEngine;

	/// <summary>
	/// A time warp: gives what the given seconds of idle play would have earned. The gold warp
	/// counts without buffs; the rewards warp also moves the party on through the areas it could
	/// idle in that time, with their boss chests.
	/// </summary>
	public class SecondsWorthOfPlayAction : GameAction
	{
		private int seconds;
		private bool showText;
		private bool includeBuffs;
		private bool progressAreas;
		private bool giveGold;

		public SecondsWorthOfPlayAction(int seconds, bool showText, bool includeBuffs, bool progressAreas, bool giveGold)
		{
			this.seconds = seconds;
			this.showText = showText;
			this.includeBuffs = includeBuffs;
			this.progressAreas = progressAreas;
			this.giveGold = giveGold;
		}

		public bool Execute(CrusadersGameController controller)
		{
			ActiveCampaignData activeCampaign = controller.ActiveCampaignData;

			// The gold is worked out before the areas move on, at the rate of the current area.
			double gold = giveGold ? controller.UserData.ComputeGoldGainedOverTime(seconds, includeBuffs) : 0;

			if (progressAreas)
			{
				int areaBefore = activeCampaign.CurrentAreaLevel;
				activeCampaign.RunOfflineAutoProgressCurrentIdleArea(seconds, includeBuffs);
				if (activeCampaign.CurrentAreaLevel != areaBefore)
				{
					controller.Area.GotoAreaByID(activeCampaign.CurrentAreaLevel);
				}
			}

			if (gold > 0)
			{
				activeCampaign.AddGold(gold);
				if (showText)
				{
					controller.Area.PopText("+" + Utils.FormatBigNumber(gold), GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, Color.yellow);
				}
			}

			activeCampaign.DisplayValuesUpdated(true);
			return true;
		}
	}
}
