/*
 * Show stores the game controller and the event, fills in the title, buff and chest texts, and
 * opens the dialog. The shop button needs both stored values: it hides this dialog and opens the
 * shop for the controller's active campaign together with this event.
 */
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// A mini event's promotion: its buff and chest offer, with a button to the shop that the
	/// event stocks.
	/// </summary>
	public class PromoDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable buffText = new Drawable();
		private Drawable chestText = new Drawable();
		private DrawableButton shopButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		/// <summary>
		/// Kept from Show only for the shop button.
		/// </summary>
		private CrusadersGameController gameController;
		private SpecialEventHandler specialEvent;

		public PromoDialog(Drawable parentClip) : base(parentClip)
		{
			name = "PromoDialog";
			DialogWidth = 560;
			DialogHeight = 380;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 80;
			titleText.X = 40;
			titleText.Y = 20;
			addChild(titleText);

			buffText.TextAreaWidth = DialogWidth - 60;
			// The buff text runs from y 80 to 200, and the chest text below it from 210 to 290,
			// above the shop button.
			buffText.TextAreaHeight = 120;
			buffText.X = 30;
			buffText.Y = 80;
			addChild(buffText);

			chestText.TextAreaWidth = DialogWidth - 60;
			chestText.TextAreaHeight = 80;
			chestText.X = 30;
			chestText.Y = 210;
			addChild(chestText);

			shopButton.MatchTextSize = false;
			shopButton.SetWidth(160);
			shopButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_button"), "Grobold20", "left", 1f);
			shopButton.X = (DialogWidth - shopButton.Width) / 2;
			shopButton.Y = DialogHeight - shopButton.Height - 25;
			shopButton.OnClick = ClickedShop;
			addChild(shopButton);

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);
		}

		public void Show(CrusadersGameController gameController, SpecialEventHandler specialEvent)
		{
			this.gameController = gameController;
			this.specialEvent = specialEvent;

			titleText.SetText(specialEvent.Name, "Grobold36", "center");
			// The event's description is shown only when there is no buff info. Otherwise the
			// buff's title and description are shown on two lines.
			string buff = specialEvent.Description;
			if (specialEvent.BuffInfo != null)
			{
				buff = specialEvent.BuffInfo.Title + "\n" + specialEvent.BuffInfo.Desc;
			}
			buffText.SetText(buff, "Grobold20", "center");
			// When the event has no promo chest text, the chest area is left empty.
			chestText.SetText(specialEvent.PromoChestDesc ?? string.Empty, "Grobold20", "center");

			ShowDialog();
		}

		private void ClickedShop()
		{
			// This dialog is hidden before the shop dialog is opened.
			Hide();
			GameDialogs.Instance.ShowShopDialog(gameController.ActiveCampaignData, gameController, specialEvent);
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
