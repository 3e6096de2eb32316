using CrusadersGame.GameScreen.UIComponents.TopBar;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Inventory tab: the counts of chests, rubies and idols with their buttons, and the buff
	/// inventory by kind, each kind dropping down its buffs to use.
	/// </summary>
	public class InventoryPanel : BottomBarPanel
	{
		private InventoryChestBox chestBox = new InventoryChestBox();
		private BuffsQuickMenu buffsMenu;

		public InventoryPanel(CrusadersGameController gameController) : base(gameController)
		{
			buffsMenu = new BuffsQuickMenu(this, false);
			addChild(chestBox);
			addChild(buffsMenu);
		}

		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			chestBox.Init(activeCampaignData.UserData, gameController);
			buffsMenu.Init(activeCampaignData.UserData, gameController, null, null);
		}

		/// <summary>
		/// Counts are read again each time the tab opens.
		/// </summary>
		public override void Show(Drawable parentClip)
		{
			if (activeCampaignData != null)
			{
				Init(activeCampaignData);
			}
			base.Show(parentClip);
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			chestBox.X = 10;
			chestBox.Y = 15;
			chestBox.Layout();
			buffsMenu.X = chestBox.X + chestBox.Width + 20;
			buffsMenu.Y = 15;
			buffsMenu.Layout();
		}
	}
}
