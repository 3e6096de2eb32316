using CrusadersGame.Defs;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// Something that can be shown as a chest card (loot, a buff): it gives the card for the
	/// active campaign.
	/// </summary>
	public interface IChestCardSource
	{
		ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaignData);
	}
}
