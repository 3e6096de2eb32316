/*
 * All text and buttons are built once in the constructor, since none of them depend on the caller,
 * so Show only opens the dialog. Each button does its action and then hides the dialog. Whenever
 * the URL it needs is null or empty, the button opens nothing and the dialog still closes.
 */
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using UnityEngine;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.RateUs
{
	/// <summary>
	/// Asks the player to rate the game: Rate opens the store page of this platform, Feedback
	/// opens the forum, and Later just closes.
	/// </summary>
	public class RateUsDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton rateButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton feedbackButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
		private DrawableButton laterButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);

		public RateUsDialog(Drawable parentClip) : base(parentClip)
		{
			name = "RateUsDialog";
			DialogWidth = 520;
			DialogHeight = 240;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 40;
			titleText.X = 20;
			titleText.Y = 30;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("rate_us_dialog_title"), "Grobold26", "center");
			addChild(titleText);

			// The two arrays pair by index: rate, feedback, later.
			DrawableButton[] buttons = { rateButton, feedbackButton, laterButton };
			string[] texts = { CrusadersGameDataSet.Instance.GetTextDefineByKey("rate_us_dialog_rate_button"), CrusadersGameDataSet.Instance.GetTextDefineByKey("rate_us_dialog_feedback_button"), CrusadersGameDataSet.Instance.GetTextDefineByKey("rate_us_dialog_later_button") };
			for (int i = 0; i < buttons.Length; i++)
			{
				buttons[i].MatchTextSize = false;
				buttons[i].SetWidth(140);
				buttons[i].SetButtonText(texts[i], "Grobold20", "left", 1f);
				// Three 140-wide buttons with four equal gaps of 25 across the 520 width.
				buttons[i].X = 25 + i * (140 + 25);
				// All three buttons sit in one row, their bottoms 30 above the dialog's bottom
				// edge.
				buttons[i].Y = DialogHeight - buttons[i].Height - 30;
				addChild(buttons[i]);
			}

			rateButton.OnClick = ClickedRate;
			feedbackButton.OnClick = ClickedFeedback;
			laterButton.OnClick = ClickedLater;
		}

		public void Show()
		{
			ShowDialog();
		}

		private void ClickedRate()
		{
			// Only the iPhone player gets the iOS URL. Every other platform, the editor included,
			// gets the Android URL.
			string url = Application.platform == RuntimePlatform.IPhonePlayer ? GameSettings.RateURLIOS : GameSettings.RateURLAndroid;
			if (!string.IsNullOrEmpty(url))
			{
				Application.OpenURL(url);
			}
			Hide();
		}

		private void ClickedFeedback()
		{
			if (!string.IsNullOrEmpty(GameSettings.RateForumURL))
			{
				Application.OpenURL(GameSettings.RateForumURL);
			}
			Hide();
		}

		/// <summary>
		/// Later only closes the dialog; nothing here records that the player chose it.
		/// </summary>
		private void ClickedLater()
		{
			Hide();
		}
	}
}
