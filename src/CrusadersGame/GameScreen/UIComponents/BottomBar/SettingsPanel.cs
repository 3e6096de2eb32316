using CrusadersGame.Defs;
using System.Collections.Generic;
using CrusadersGame.User;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Settings as a bottom bar panel: toggles for sound, music, auto-pause and auto-progress
	/// that change the user options. Its options reach the game controller through it.
	/// </summary>
	public class SettingsPanel : BottomBarPanel
	{
		private const int OptionGap = 20;

		private SettingsPanelOption soundOption;
		private SettingsPanelOption musicOption;
		private SettingsPanelOption autoPauseOption;
		private SettingsPanelOption autoProgressOption;
		private List<SettingsPanelOption> options = new List<SettingsPanelOption>();

		public SettingsPanel(CrusadersGameController gameController) : base(gameController)
		{
			soundOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_sound"), "QuickButton_Dropdown_Sound");
			soundOption.OnClick = () => UserOptions.Sound = soundOption.Selected;
			musicOption = AddOption(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_music"), "QuickButton_Dropdown_Music");
			musicOption.OnClick = () => UserOptions.Music = musicOption.Selected;
			autoPauseOption = AddOption("Auto Pause", "QuickButton_Dropdown_Auto");
			autoPauseOption.OnClick = () => UserOptions.AutoPause = autoPauseOption.Selected;
			autoProgressOption = AddOption("Auto Progress", "QuickButton_Dropdown_AutoProgress");
			autoProgressOption.OnClick = AutoProgressClicked;
		}

		private SettingsPanelOption AddOption(string title, string icon)
		{
			SettingsPanelOption option = new SettingsPanelOption(title, icon);
			options.Add(option);
			addChild(option);
			return option;
		}

		/// <summary>
		/// The toggles show the options as they are when the panel opens.
		/// </summary>
		public override void Show(Drawable parentClip)
		{
			soundOption.Selected = UserOptions.Sound;
			musicOption.Selected = UserOptions.Music;
			autoPauseOption.Selected = UserOptions.AutoPause;
			autoProgressOption.Selected = UserOptions.AutoProgress;
			base.Show(parentClip);
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			float x = OptionGap;
			foreach (SettingsPanelOption option in options)
			{
				option.X = x;
				option.Y = 20;
				x += option.Width + OptionGap;
			}
		}

		/// <summary>
		/// Turning auto progress on while the current area is done moves on at once.
		/// </summary>
		private void AutoProgressClicked()
		{
			UserOptions.AutoProgress = autoProgressOption.Selected;
			if (UserOptions.AutoProgress && gameController.ActiveCampaignData.CurrentArea.IsComplete)
			{
				gameController.SetActiveAreaByID(gameController.ActiveCampaignData.HighestAvailableAreaLevel);
			}
		}
	}
}
