/*
 * Builds a confirmation dialog for a reset and reports the player's answer once. It lists the hero
 * levels and idols the reset gives, plus a penalty note and an objective name when they apply.
 * Show fills the text from a ResetInfo, stores the callback and clears the answered flag. The
 * first click on either button sets the flag, so later clicks and back presses are ignored. Reset
 * answers true and leaves the dialog open; Cancel answers false and hides it.
 */
using System;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.SoftReset
{
	/// <summary>
	/// Confirms a reset and shows what it gives: the hero levels counted and the idols earned.
	/// Reset answers true and leaves the box up until the reset handler hides it once the server
	/// has reset; Cancel answers false and closes.
	/// </summary>
	public class SoftResetWarningDialog : Dialog
	{
		protected Drawable background = new Drawable("UIPhone_TitledBackground");
		protected Drawable titleText = new Drawable();
		protected Drawable descText = new Drawable();
		protected DrawableButton resetButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		protected DrawableButton cancelButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);

		/// <summary>
		/// Replaced on each Show.
		/// </summary>
		private Action<bool> callback;
		/// <summary>
		/// Limits the callback to one call per showing; Show clears it.
		/// </summary>
		private bool answered;

		public SoftResetWarningDialog(Drawable parentClip) : base(parentClip)
		{
			name = "SoftResetWarningDialog";
			DialogWidth = 560;
			DialogHeight = 360;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("soft_reset_dialog_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			descText.TextAreaWidth = DialogWidth - 60;
			descText.TextAreaHeight = 200;
			descText.X = 30;
			descText.Y = 80;
			addChild(descText);

			resetButton.MatchTextSize = false;
			resetButton.SetWidth(150);
			resetButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("soft_reset_dialog_reset_button"), "Grobold20", "left", 1f);
			cancelButton.MatchTextSize = false;
			cancelButton.SetWidth(150);
			cancelButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), "Grobold20", "left", 1f);

			// Three equal gaps around two buttons. If each is 150 wide, 560 - 300 leaves 260, so
			// gap is 86, Reset sits at 86 and Cancel at 86 + 150 + 86 = 322.
			int gap = (int)(DialogWidth - resetButton.Width - cancelButton.Width) / 3;
			resetButton.X = gap;
			resetButton.Y = DialogHeight - resetButton.Height - 25;
			cancelButton.X = resetButton.X + resetButton.Width + gap;
			cancelButton.Y = resetButton.Y;
			addChild(resetButton);
			addChild(cancelButton);

			resetButton.OnClick = ClickedReset;
			cancelButton.OnClick = ClickedCancel;
		}

		public void Show(UserResetHandler.ResetInfo resetInfo, Action<bool> callback)
		{
			this.callback = callback;
			answered = false;

			string desc = CrusadersGameDataSet.Instance.GetTextDefineByKey("soft_reset_dialog_desc").Replace("$(levels)", Utils.FormatBigNumber(resetInfo.HeroLevels))
				.Replace("$(idols)", Utils.FormatBigNumber(resetInfo.Idols));
			// The note appears only when OriginalIdols exceeds the idols the reset gives, and it
			// shows that higher amount.
			if (resetInfo.OriginalIdols > resetInfo.Idols)
			{
				desc += "\n" + CrusadersGameDataSet.Instance.GetTextDefineByKey("soft_reset_dialog_penalty_note").Replace("$(amount)", Utils.FormatBigNumber(resetInfo.OriginalIdols));
			}
			// Two line breaks set the objective name apart from the counts above.
			if (resetInfo.ObjectiveBeforeReset != null)
			{
				desc += "\n\n" + resetInfo.ObjectiveBeforeReset.Name;
			}
			descText.SetText(desc, "Grobold20", "center");

			ShowDialog();
		}

		private void ClickedReset()
		{
			if (answered)
			{
				return;
			}
			answered = true;
			if (callback != null)
			{
				// Unlike Cancel, this leaves the dialog up, and hiding it is up to the caller.
				callback(true);
			}
		}

		private void ClickedCancel()
		{
			if (answered)
			{
				return;
			}
			answered = true;
			if (callback != null)
			{
				callback(false);
			}
			// Hidden after the callback, so the caller runs while the dialog is still shown.
			Hide();
		}

		public override void BackPressed()
		{
			// The back button counts as Cancel, including its once-only guard.
			ClickedCancel();
		}
	}
}
