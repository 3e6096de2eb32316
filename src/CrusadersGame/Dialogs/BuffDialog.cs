using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The buff inventory: a button for each kind of buff that drops down the buffs of that kind
	/// to use, and an ad button that opens the buffs an ad can give.
	/// </summary>
	public class BuffDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		private DrawableButton adButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private BuffsQuickMenu buffMenu;
		private AdBuffDetails adBuffDetails = new AdBuffDetails();
		private CrusadersGameController gameController;
		private List<BuffDef> usedBuffs = new List<BuffDef>();

		public BuffDialog(Drawable parentClip) : base(parentClip)
		{
			name = "BuffDialog";
			DialogWidth = 720;
			DialogHeight = 460;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_dialog_title"), "Grobold36", "center", 1f);
			titleText.Y = 15;
			addChild(titleText);

			buffMenu = new BuffsQuickMenu(this, GameScreen.UISettings.LargeBuffDialog);
			buffMenu.X = 30;
			buffMenu.Y = 80;
			addChild(buffMenu);

			adButton.MatchTextSize = false;
			adButton.SetWidth(180);
			adButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buff_me_up_title"), "Grobold18", "left", 1f);
			adButton.X = DialogWidth - adButton.Width - 30;
			adButton.Y = DialogHeight - adButton.Height - 25;
			adButton.OnClick = OpenAdIconDropDown;

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			ClickBackgroundToClose = true;
		}

		/// <summary>
		/// Made once, when the top bar is set up, and again before each showing.
		/// </summary>
		public void Init(CrusadersGameController gameController)
		{
			this.gameController = gameController;
			buffMenu.Init(gameController.UserData, gameController, null, usedBuffs.Add);
		}

		/// <summary>
		/// Opens with no buff tab dropped down (tab -1); the player opens one by clicking.
		/// </summary>
		public void Show(int tab)
		{
			adBuffDetails.RemoveFromParent();
			adButton.RemoveFromParent();
			if (IncentivizedAdsManager.Instance.AdAvailable)
			{
				addChild(adButton);
			}
			ShowDialog();
		}

		/// <summary>
		/// Shows the buffs an ad can give, to be picked and watched for.
		/// </summary>
		public void OpenAdIconDropDown()
		{
			UserData userData = UserData.Instance;
			adBuffDetails.Init(userData.BuffHandler.GetDPSAdBuff(), DialogWidth - 60, DialogHeight - 150, AdButtonPressed);
			adBuffDetails.X = 30;
			adBuffDetails.Y = 140;
			addChild(adBuffDetails);
		}

		private void AdButtonPressed()
		{
			Hide();
		}

		public override void Update(float timeElapsed)
		{
			if (adBuffDetails.Parent != null)
			{
				adBuffDetails.Update(timeElapsed);
			}
		}

		/// <summary>
		/// The large buff items only count their uses; the buffs used start as the dialog closes.
		/// </summary>
		public override void Hide(bool instant = false)
		{
			foreach (BuffDef buff in usedBuffs)
			{
				buff.buffUseCount--;
				gameController.UserData.BuffHandler.UserActivateBuff(gameController, buff.ID);
			}
			usedBuffs.Clear();
			base.Hide(instant);
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
