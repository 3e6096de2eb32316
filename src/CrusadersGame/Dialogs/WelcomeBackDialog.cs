/*
 * Builds a fixed-size dialog that tells a returning player how long they were away and how much
 * gold came in meanwhile. The constructor lays out the title, two text lines and a centred OK
 * button once. Show fills the two lines from its arguments by replacing the $(time) and $(amount)
 * placeholders, then opens the dialog. OK or a click on the background closes it.
 */
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Greets a returning player with how long they were away and the gold earned meanwhile.
	/// </summary>
	public class WelcomeBackDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable awayText = new Drawable();
		private Drawable goldText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		public WelcomeBackDialog(Drawable parentClip) : base(parentClip)
		{
			name = "WelcomeBackDialog";
			DialogWidth = 500;
			DialogHeight = 280;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_dialog_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			awayText.TextAreaWidth = DialogWidth - 40;
			awayText.X = 20;
			awayText.Y = 85;
			addChild(awayText);

			goldText.TextAreaWidth = DialogWidth - 40;
			goldText.X = 20;
			goldText.Y = 135;
			addChild(goldText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(140);
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), "Grobold20", "left", 1f);
			// Centred: a 140-wide button in a 500-wide dialog sits at X 180.
			okButton.X = (DialogWidth - okButton.Width) / 2;
			// Kept 25 above the bottom edge, whatever height the button has.
			okButton.Y = DialogHeight - okButton.Height - 25;
			okButton.OnClick = ClickedOK;
			addChild(okButton);

			ClickBackgroundToClose = true;
		}

		public void Show(int secondsAway, double goldAmount)
		{
			// Both lines are rewritten on each Show, so no text from an earlier showing remains.
			awayText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_dialog_away").Replace("$(time)", Utils.FormatTime(secondsAway)), "Grobold20", "center");
			goldText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("welcome_back_dialog_gold").Replace("$(amount)", Utils.FormatBigNumber(goldAmount)), "Grobold20", "center");
			ShowDialog();
		}

		private void ClickedOK()
		{
			Hide();
		}
	}
}
