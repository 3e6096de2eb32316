/*
 * Swap icon for a hero that opens the hero swap popup above itself when clicked; SetController and
 * Init must supply the controller and hero first, otherwise the popup is given nulls.
 */
using CrusadersGame.Dialogs;
using Engine.Display;
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	class HeroSwapSeatButton : Drawable
	{
		private CrusadersGameController gameController;
		private Hero hero;
		public DrawableButton heroSwapIcon = new DrawableButton("HeroListItem_SwapButton", string.Empty);
		int levelUpAmount = 1;

		public HeroSwapSeatButton(string alternateSwapIconBG = null)
		{
			addChild(heroSwapIcon);

			if(alternateSwapIconBG != null)
				heroSwapIcon.background.LoadFromGraphicName(alternateSwapIconBG);

			heroSwapIcon.OnClick = ShowHeroSwapSeat;
		}

		public void SetController(CrusadersGameController gameController)
		{
			this.gameController = gameController;
		}

		void ShowHeroSwapSeat()
		{
			// Anchors the popup at this button's horizontal centre and top edge, in screen
			// coordinates.
			GameDialogs.Instance.ShowHeroSwapPopup(hero, gameController, (int)(ScreenX + Width / 2f), ScreenY, levelUpAmount);
		}

		public void Init(Hero hero, int levelUpAmount)
		{
			// Clamped so that zero or negative amounts become 1.
			this.levelUpAmount = System.Math.Max(1, levelUpAmount);
			this.hero = hero;
		}
	}
}
