using System;
using CrusadersGame.GameScreen;
using CrusadersGame.Dialogs.HeroDialog;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// The hero info box as a dialog: a hero's levels, upgrades, gear, points and formation
	/// buffs, with the seat swap panel it opens. Closing the box hides the dialog.
	/// </summary>
	internal class HeroInfoDialogPanel : Dialog
	{
		private HeroInfoBox infoBox = new HeroInfoBox();
		private HeroDialogSwapSeatPanel swapPanel = new HeroDialogSwapSeatPanel();
		private bool showAnimationDone;

		/// <summary>
		/// Told the hero each time the panel is given one.
		/// </summary>
		public Action<Hero> heroInitCallback;

		public HeroInfoDialogPanel(Drawable parentClip) : base(parentClip)
		{
			name = "HeroInfoDialogPanel";
			addChild(infoBox);
		}

		public Hero Hero
		{
			get { return infoBox.Hero; }
		}

		public HeroInfoUpgradeDetails UpgradeDetails
		{
			get { return infoBox.UpgradeDetails; }
		}

		/// <summary>
		/// True once the dialog has finished coming in, until it is hidden.
		/// </summary>
		public bool ShowAnimationDone
		{
			get { return showAnimationDone; }
		}

		/// <summary>
		/// A null hero leaves the box empty until a hero is given.
		/// </summary>
		public void Init(Hero hero, CrusadersGameController gameController, int levelUpAmount)
		{
			if (hero == null)
			{
				infoBox.InitEmpty(null);
				return;
			}

			infoBox.Init(hero, gameController, CloseBoxClicked, levelUpAmount, swapPanel);
			DialogWidth = (int)infoBox.Width;
			DialogHeight = (int)infoBox.Height;

			if (heroInitCallback != null)
			{
				heroInitCallback(hero);
			}
		}

		public void Show(float x, float y)
		{
			showAnimationDone = false;
			ShowDialog();
		}

		public override void FinishSlide()
		{
			base.FinishSlide();
			showAnimationDone = true;
		}

		public HeroUpgradeBoxLarge GetUpgradeButton(int upgradeId)
		{
			return infoBox.GetUpgradeButton(upgradeId);
		}

		public void CloseClicked()
		{
			infoBox.CloseClicked();
		}

		private void CloseBoxClicked()
		{
			Hide();
		}

		public override void Hide(bool instant = false)
		{
			showAnimationDone = false;
			infoBox.Hide();
			// The swap panel is only taken down when it was put up.
			if (swapPanel.Parent != null)
			{
				swapPanel.Hide();
			}
			base.Hide(instant);
		}

		public override void BackPressed()
		{
			CloseClicked();
		}
	}
}
