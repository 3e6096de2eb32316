namespace CrusadersGame.Actions
{
	using CrusadersGame.GameScreen;

	/// <summary>
	/// Spends a share of the gold on hand, e.g. 0.25 spends a quarter of it.
	/// </summary>
	public class SpendGoldAction : GameAction
	{
		private double fraction;

		public SpendGoldAction(double fraction)
		{
			this.fraction = fraction;
		}

		public bool Execute(CrusadersGameController controller)
		{
			ActiveCampaignData activeCampaign = controller.ActiveCampaignData;
			activeCampaign.SetGold(activeCampaign.Gold - activeCampaign.Gold * fraction);
			return true;
		}
	}
}
