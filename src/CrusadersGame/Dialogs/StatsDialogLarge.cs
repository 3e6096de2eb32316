using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.BottomBar;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The player's stats in a dialog as wide as the screen: the same StatsPanel that the bottom
	/// bar shows, with a title and a close button.
	/// </summary>
	public class StatsDialogLarge : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		private StatsPanel statsPanel;

		public StatsDialogLarge(Drawable parentClip) : base(parentClip)
		{
			name = "StatsDialogLarge";
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.Y = 15;
			addChild(titleText);

			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			ClickBackgroundToClose = true;
		}

		/// <summary>
		/// The panel is made on the first showing, once the game screen and its controller exist.
		/// </summary>
		public void Show(ActiveCampaignData activeCampaignData)
		{
			DialogWidth = GameSettings.ScreenWidth;
			DialogHeight = 260;
			background.Width = DialogWidth;
			background.Height = DialogHeight;

			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_stats"), "Grobold26", "center");

			if (statsPanel == null)
			{
				statsPanel = new StatsPanel(activeCampaignData.UserData.GameRef.GetGameScreen().gameController);
				addChild(statsPanel);
			}
			statsPanel.Init(activeCampaignData);
			statsPanel.Layout(DialogWidth, DialogHeight);
			statsPanel.Y = 50;

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;

			ShowDialog();
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
