/*
 * Builds the settings dialog as a two-column grid of SettingsPanelOption entries. There are four
 * toggles that write straight to UserOptions and four buttons that open other dialogs through
 * GameDialogs. AddOption keeps the options in the options list in the order they are made, and
 * that order fixes each one's cell once all exist. Show copies the current UserOptions into the
 * toggles before opening. Init supplies the game controller that the link-account and
 * auto-progress actions use; until then it is null.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The settings: toggles for sound, music, auto pause and auto progress, and buttons to the
	/// language choice, credits, account linking and the newsletter sign-up.
	/// </summary>
	public class SettingsDialog : Dialog
	{
		/// <summary>
		/// The dialog size and the grid positions below are all derived from these three values.
		/// </summary>
		public static readonly int Columns = 2;
		public static readonly int OptionWidth = 260;
		public static readonly int OptionHeight = 80;

		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		private SettingsPanelOption soundOption;
		private SettingsPanelOption musicOption;
		private SettingsPanelOption autoPauseOption;
		private SettingsPanelOption autoProgressOption;
		private List<SettingsPanelOption> options = new List<SettingsPanelOption>();

		/// <summary>
		/// Null until Init; auto progress then only stores the option.
		/// </summary>
		private CrusadersGameController gameController;

		public SettingsDialog(Drawable parentClip) : base(parentClip)
		{
			name = "SettingsDialog";

			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_title"), "Grobold36", "left", 1f);
			titleText.Y = 15;
			addChild(titleText);

			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			soundOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_sound"), "QuickButton_Dropdown_Sound", true, string.Empty);
			// Each toggle copies its Selected state into the matching UserOptions setting when
			// clicked.
			soundOption.OnClick = () => UserOptions.Sound = soundOption.Selected;
			musicOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_music"), "QuickButton_Dropdown_Music", true, string.Empty);
			musicOption.OnClick = () => UserOptions.Music = musicOption.Selected;
			autoPauseOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_auto_pause"), "QuickButton_Dropdown_Auto", true, string.Empty);
			autoPauseOption.OnClick = () => UserOptions.AutoPause = autoPauseOption.Selected;
			autoProgressOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_auto_progress"), "QuickButton_Dropdown_AutoProgress", true, string.Empty);
			autoProgressOption.OnClick = AutoProgressClicked;

			// Non-toggle options carry a button text; the language entry uses the credits icon.
			AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("language_dialog_title"), "QuickButton_Dropdown_Credits", false, CrusadersGameDataSet.Instance.GetTextDefineByKey("language_dialog_title")).OnClick = () => GameDialogs.Instance.ShowSelectLanguageDialog();
			AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_credits"), "QuickButton_Dropdown_Credits", false, CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_credits")).OnClick = () => GameDialogs.Instance.ShowCreditsDialog();
			AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_link_account"), "QuickButton_Link", false, CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_link_button")).OnClick = () => GameDialogs.Instance.ShowLinkedAccountDialog(gameController);
			AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_newsletter"), "QuickButton_Dropdown_Newsletter", false, CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_sign_up_button")).OnClick = NewsletterClicked;

			// With 2 columns of 260 plus a 20 gap and 40 of margin, the width is 2 * 280 + 40 =
			// 600.
			DialogWidth = Columns * (OptionWidth + 20) + 40;
			// Rows are options.Count divided by Columns, rounded up. Eight options give (8 + 1) /
			// 2 = 4 rows, so the height is 80 + 4 * 90 + 20 = 460.
			DialogHeight = 80 + ((options.Count + Columns - 1) / Columns) * (OptionHeight + 10) + 20;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			// Centred by its measured text width, which is known only after SetText above.
			titleText.X = (DialogWidth - titleText.TextWidth) / 2f;
			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;

			for (int i = 0; i < options.Count; i++)
			{
				// Options fill the rows left to right. Index 5 goes to column 1, row 2, at X = 30
				// + 280 = 310 and Y = 80 + 2 * 90 = 260.
				options[i].X = 30 + (i % Columns) * (OptionWidth + 20);
				options[i].Y = 80 + (i / Columns) * (OptionHeight + 10);
			}

			ClickBackgroundToClose = true;
		}

		private SettingsPanelOption AddOption(string title, string icon, bool toggle, string buttonText)
		{
			SettingsPanelOption option = new SettingsPanelOption(title, icon, toggle, buttonText);
			options.Add(option);
			addChild(option);
			return option;
		}

		public void Init(CrusadersGameController gameController)
		{
			this.gameController = gameController;
		}

		/// <summary>
		/// The toggles show the options as they are now.
		/// </summary>
		public void Show()
		{
			// Refreshed on every showing, so the toggles match UserOptions even if those changed
			// while the dialog was hidden.
			soundOption.Selected = UserOptions.Sound;
			musicOption.Selected = UserOptions.Music;
			autoPauseOption.Selected = UserOptions.AutoPause;
			autoProgressOption.Selected = UserOptions.AutoProgress;
			ShowDialog();
		}

		/// <summary>
		/// Turning auto progress on while the current area is done moves on at once, as the top
		/// bar's menu does.
		/// </summary>
		private void AutoProgressClicked()
		{
			UserOptions.AutoProgress = autoProgressOption.Selected;
			// The controller check keeps this from running before Init. The area switch to the
			// highest available level happens only when auto progress was just turned on and the
			// current area is complete.
			if (UserOptions.AutoProgress && gameController != null && gameController.ActiveCampaignData.CurrentArea.IsComplete)
			{
				gameController.SetActiveAreaByID(gameController.ActiveCampaignData.HighestAvailableAreaLevel);
			}
		}

		private void NewsletterClicked()
		{
			GameDialogs.Instance.ShowSingleLineInputBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("settings_dialog_newsletter_prompt"), EmailEntered);
		}

		private void EmailEntered(string email)
		{
			// Cancel hands null and an empty line hands an empty string; both are dropped without
			// submitting.
			if (string.IsNullOrEmpty(email))
			{
				return;
			}
			// The result callback is empty, so nothing follows the submission here.
			UserData.Instance.SubmitNewsletterEmail(email, details => { });
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
