using System.Collections.Generic;
using Engine.Display;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.TopBar
{
	/// <summary>
	/// Row of quick buttons under the gold readout. The settings button drops down the settings
	/// menu (sound, music, auto-pause, auto-progress); the extra buttons open the shop and the
	/// talents and can be hidden while the tutorial keeps the screen simple.
	/// </summary>
	public class TopBarQuickMenu : Drawable
	{
		private const int ButtonGap = 5;

		private DrawableButton settingsButton = new DrawableButton("QuickButton_Settings", string.Empty);
		private DrawableButton shopButton = new DrawableButton("QuickButton_Shop", string.Empty);
		private DrawableButton talentsButton = new DrawableButton("QuickButton_Talents", string.Empty);
		private List<DrawableButton> extraButtons = new List<DrawableButton>();
		private SettingsDropDownMenu settingsMenu = new SettingsDropDownMenu();
		private CrusadersGameController gameController;
		private bool extraButtonsShown = true;

		public TopBarQuickMenu()
		{
			extraButtons.Add(shopButton);
			extraButtons.Add(talentsButton);

			addChild(settingsButton);
			foreach (DrawableButton button in extraButtons)
			{
				addChild(button);
			}

			settingsMenu.SetAvailableButtons(new List<SettingsDropDownMenu.DropDownButtons>
			{
				SettingsDropDownMenu.DropDownButtons.Sound,
				SettingsDropDownMenu.DropDownButtons.Music,
				SettingsDropDownMenu.DropDownButtons.AutoPause,
				SettingsDropDownMenu.DropDownButtons.AutoProgress
			});

			settingsButton.OnClick = SettingsClicked;
			shopButton.OnClick = ShopClicked;
			talentsButton.OnClick = TalentsClicked;
		}

		public DrawableButton SettingsButton
		{
			get { return settingsButton; }
		}

		public SettingsDropDownMenu SettingsMenu
		{
			get { return settingsMenu; }
		}

		/// <summary>
		/// Width of the row with every button shown, so what sits right of it never moves.
		/// </summary>
		public float MaxWidth
		{
			get
			{
				float width = settingsButton.Width;
				foreach (DrawableButton button in extraButtons)
				{
					width += ButtonGap + button.Width;
				}
				return width;
			}
		}

		public void Init(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			settingsMenu.SetController(gameController);
			settingsMenu.Init();
		}

		public void Layout()
		{
			float x = 0;
			settingsButton.X = x;
			settingsButton.Y = 0;
			x += settingsButton.Width + ButtonGap;
			foreach (DrawableButton button in extraButtons)
			{
				button.X = x;
				button.Y = 0;
				x += button.Width + ButtonGap;
			}
			settingsMenu.X = settingsButton.X;
			settingsMenu.Y = settingsButton.Y + settingsButton.Height;
			settingsMenu.Layout(settingsMenu.X, settingsMenu.Y);
		}

		public void HideExtraButtons()
		{
			extraButtonsShown = false;
			foreach (DrawableButton button in extraButtons)
			{
				removeChild(button);
			}
		}

		public void ShowExtraButtons()
		{
			if (!extraButtonsShown)
			{
				extraButtonsShown = true;
				foreach (DrawableButton button in extraButtons)
				{
					addChild(button);
				}
			}
		}

		/// <summary>
		/// Closes the settings menu if it is open.
		/// </summary>
		public void Clear()
		{
			settingsMenu.Hide();
		}

		private void SettingsClicked()
		{
			if (settingsMenu.Active)
			{
				settingsMenu.Hide();
			}
			else
			{
				settingsMenu.Init();
				settingsMenu.Show(this);
			}
		}

		private void ShopClicked()
		{
			GameDialogs.Instance.ShowShopDialog(gameController.ActiveCampaignData, gameController);
		}

		private void TalentsClicked()
		{
			GameDialogs.Instance.ShowTalentDialog(gameController);
		}
	}
}
