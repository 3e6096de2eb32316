/*
 * Shows a running event with its token count and time left, with buttons to its shop and FAQ. The
 * constructor lays out every part once. Show binds the event, fills the text and puts the dialog
 * up. After that, each Update refreshes the countdown through UpdateTimeLeft, which redraws only
 * when the value changes. Shop hides this dialog before opening the shop for the same event, while
 * FAQ opens on top of it.
 */
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.Event
{
	/// <summary>
	/// A running event: its name, description, tokens held and time left (kept current while
	/// the dialog is updated), with buttons to the event's shop and to its FAQ.
	/// </summary>
	public class SpecialEventDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable descText = new Drawable();
		private Drawable tokensText = new Drawable();
		private Drawable timeText = new Drawable();
		private DrawableButton shopButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton faqButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		/// <summary>
		/// Null until the first Show; Update does nothing before then.
		/// </summary>
		private SpecialEventHandler specialEvent;
		/// <summary>
		/// The last time left drawn. -1 means nothing has been drawn yet for the current event.
		/// </summary>
		private long shownTimeLeft = -1;

		public SpecialEventDialog(Drawable parentClip) : base(parentClip)
		{
			name = "SpecialEventDialog";
			DialogWidth = 600;
			DialogHeight = 420;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 80;
			titleText.X = 40;
			titleText.Y = 20;
			addChild(titleText);

			descText.TextAreaWidth = DialogWidth - 60;
			descText.TextAreaHeight = 180;
			descText.X = 30;
			descText.Y = 80;
			addChild(descText);

			tokensText.TextAreaWidth = DialogWidth - 60;
			tokensText.X = 30;
			tokensText.Y = 270;
			addChild(tokensText);

			timeText.TextAreaWidth = DialogWidth - 60;
			timeText.X = 30;
			timeText.Y = 300;
			addChild(timeText);

			shopButton.MatchTextSize = false;
			shopButton.SetWidth(150);
			shopButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("shop_button"), "Grobold20", "left", 1f);
			faqButton.MatchTextSize = false;
			faqButton.SetWidth(150);
			faqButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("event_dialog_faq_button"), "Grobold20", "left", 1f);

			// Splits the space left by the two 150-wide buttons into three equal gaps: (600 - 150
			// - 150) / 3 = 100. This puts shop at 100, FAQ at 350, and leaves 100 on the right.
			int gap = (int)(DialogWidth - shopButton.Width - faqButton.Width) / 3;
			shopButton.X = gap;
			shopButton.Y = DialogHeight - shopButton.Height - 25;
			faqButton.X = shopButton.X + shopButton.Width + gap;
			faqButton.Y = shopButton.Y;
			addChild(shopButton);
			addChild(faqButton);

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			addChild(closeButton);

			shopButton.OnClick = ClickedShop;
			faqButton.OnClick = ClickedFAQ;
			closeButton.OnClick = ClickedClose;
		}

		public void Show(SpecialEventHandler specialEvent)
		{
			this.specialEvent = specialEvent;

			titleText.SetText(specialEvent.Name, "Grobold36", "center");
			descText.SetText(specialEvent.Description, "Grobold20", "center");
			if (specialEvent.EventToken != null)
			{
				tokensText.SetText(specialEvent.EventToken.NamePlural + ": " + specialEvent.EventToken.DisplayCount, "Grobold20", "center");
			}
			else
			{
				// Clears the line for an event with no token, so the count from an event shown
				// earlier does not remain.
				tokensText.SetText(string.Empty, "Grobold20", "center");
			}
			// Resets the marker so the time line is redrawn for this event, even if its time left
			// equals the value last drawn for another.
			shownTimeLeft = -1;
			UpdateTimeLeft();

			ShowDialog();
		}

		public override void Update(float timeElapsed)
		{
			if (specialEvent != null)
			{
				UpdateTimeLeft();
			}
		}

		private void UpdateTimeLeft()
		{
			long timeLeft = specialEvent.TimeLeft;
			// Update calls this every frame, so the text is rebuilt only when the value has moved.
			if (timeLeft == shownTimeLeft)
			{
				return;
			}
			shownTimeLeft = timeLeft;
			// A negative time left is shown as zero.
			timeText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("event_dialog_time_left").Replace("$(time)", Utils.FormatTime(timeLeft > 0 ? timeLeft : 0)), "Grobold20", "center");
		}

		private void ClickedShop()
		{
			Hide();
			CrusadersGameController controller = UserData.Instance.GameRef.GetGameScreen().gameController;
			// The shop is given the event, so it can open on that event's offers.
			GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller, specialEvent);
		}

		private void ClickedFAQ()
		{
			GameDialogs.Instance.ShowSpecialEventFAQDialog(specialEvent);
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
