/*
 * Shows one hero upgrade as an icon over a background, in one of two modes chosen at construction.
 * In normal mode, an upgrade that is not yet purchased gets a purchase button that raises OnClick,
 * and hovering the icon or the button shows a tooltip built from the stored hero, def and gold. In
 * display-only mode no purchase button is added and the background stays visible. An unpurchased
 * upgrade is then drawn half-faded with a dollar icon when its level requirement is met, or greyed
 * out when it is not. Init must run before SetPurchaseButtonState and before any hover, because
 * both read the stored upgrade def.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using Engine.Display;
using Engine.Core;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class HeroUpgradeBox : Drawable
	{
		private ToolTipData toolTipData;
		private DrawableButton purchaseButton = new DrawableButton("UI_Generic_Green_SquareBG", String.Empty);
		private Drawable BGPurchased = new Drawable("HeroUpgradeBGShapes");
		private UniformScaledGraphic upgradeGraphic = new UniformScaledGraphic(22, 22, 1f);
		private UniformScaledGraphic purchaseIcon = new UniformScaledGraphic(128, 128, 1f);

		public Action<UpgradeDef> OnClick;
		public Action<UpgradeDef, Hero> OnIconClick;

		private UpgradeDef upgradeDef;
		private Hero hero;
		private double gold;
		private CrusadersGameController controller;
		bool displayOnlyMode;
		protected bool indicatorOnly;

		public HeroUpgradeBox(CrusadersGameController controller, String alternateBackground = null, bool displayOnlyMode = false)
		{
			this.controller = controller;
			this.displayOnlyMode = displayOnlyMode;
			toolTipData = new ToolTipData(controller);

			purchaseButton.OnClick = PurchaseButtonClicked;
			upgradeGraphic.Events.MouseClick += IconClicked;
			upgradeGraphic.MouseChildren = false;

			addChild(BGPurchased);

			if(displayOnlyMode)
			{
				purchaseIcon.SetGraphicByName("UIPhone_HeroBench_DollarSign");
				purchaseIcon.MouseEnabled = false;
				purchaseIcon.X = -6;
				purchaseIcon.Y = -6;
			}
			else
			{
				upgradeGraphic.Events.MouseEnter += ShowUpgradeToolTip;
				upgradeGraphic.Events.MouseExit += HideUpgradeToolTip;

				purchaseButton.background.Events.MouseEnter += ShowUpgradeToolTip;
				purchaseButton.background.Events.MouseExit += HideUpgradeToolTip;
			}

			addChild(upgradeGraphic);

			if(alternateBackground != null)
				BGPurchased.LoadFromGraphicName(alternateBackground);
		}

		public UpgradeDef UpgradeDef { get { return upgradeDef; } }

		public void SetAsIndicator()
		{
			indicatorOnly = true;
			// Indicator mode removes the icon and shrinks the background to 70%; a later Init does
			// not add the icon back.
			removeChild(upgradeGraphic);
			BGPurchased.ScaleX = 0.7f;
			BGPurchased.ScaleY = 0.7f;
		}

		private void IconClicked(Drawable e)
		{
			if(OnIconClick != null)
				OnIconClick(upgradeDef, hero);
		}

		private void ShowUpgradeToolTip(Drawable e)
		{
			toolTipData.BuildFrom(upgradeDef, gold, hero);
			GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX, ScreenY);
		}

		private void HideUpgradeToolTip(Drawable e)
		{
			GameDialogs.Instance.HideColoredToolTip();
		}

		public void Init(Hero hero, UpgradeDef def)
		{
			this.hero = hero;

			upgradeDef = def;
			upgradeGraphic.SetGraphicByID(def.Graphic);
			// Centres the icon on the box origin; at the default 22 by 22 size it sits at (-11,
			// -11).
			upgradeGraphic.X = -upgradeGraphic.MaxWidth / 2;
			upgradeGraphic.Y = -upgradeGraphic.MaxHeight / 2;

			// The dollar icon is centred, then moved up and left by a quarter of the upgrade
			// icon's size.
			purchaseIcon.X = -purchaseIcon.MaxWidth / 2 - upgradeGraphic.Width / 4;
			purchaseIcon.Y = -purchaseIcon.MaxHeight / 2 - upgradeGraphic.Height / 4;

			if(!def.IsPurchased && !displayOnlyMode)
				addChildAt(purchaseButton, 0);
			else
				removeChild(purchaseButton);


			purchaseButton.MouseEnabled = !def.IsPurchased;
			BGPurchased.Visible = def.IsPurchased;
			BGPurchased.MouseEnabled = def.IsPurchased;

			BGPurchased.Alpha = 1f;

			// The dollar icon is removed on every Init and added again only in the display-only
			// branch below.
			if(purchaseIcon != null)
				removeChild(purchaseIcon);

			if(displayOnlyMode)
			{
				BGPurchased.GetSprite().Greyscale = false;
				BGPurchased.Visible = true;

				if(!def.IsPurchased)
				{
					if(upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData))
					{
						BGPurchased.Alpha = 0.5f;
						addChild(purchaseIcon);
					}
					else
					{
						BGPurchased.GetSprite().Greyscale = true;
					}
				}
			}

			// The icon takes clicks and hovers only once the upgrade is purchased, or always in
			// display-only mode.
			upgradeGraphic.MouseEnabled = def.IsPurchased || displayOnlyMode;

			SetBGPurchasedIcon();
			Layout();
		}

		public void PurchaseButtonClicked()
		{
			if(OnClick != null)
				OnClick(upgradeDef);
		}

		public void SetBGPurchasedIcon()
		{
			// Picks the background frame by effect key: frame 1 for ability unlocks, frame 0 for
			// formation ability unlocks, and frame 2 for any other effect.
			switch(CrusadersUtils.EffectKey(upgradeDef.EffectString))
			{
				case "unlock_ability":
					BGPurchased.gotoAndStop(1);
					break;
				case "unlock_formation_ability":
					BGPurchased.gotoAndStop(0);
					break;
				default:
					BGPurchased.gotoAndStop(2);
					break;
			}
		}

		public void SetSize(int width, int height)
		{
			upgradeGraphic.SetSize(width, height, 1f);
			// Uses the large dollar graphic at a third of the icon size; a 60 by 60 icon gives a
			// 20 by 20 dollar sign.
			purchaseIcon.SetGraphicByName("UIPhone_HeroBench_DollarSignLarge");
			purchaseIcon.SetSize(width / 3, height / 3, 1f);
		}

		public void SetPurchaseButtonState(double gold)
		{
			this.gold = gold;
			// The button is enabled only when gold covers the final cost and the level requirement
			// is met. The background is greyed only for unpurchased upgrades that fail the level
			// requirement, and the gold is kept for tooltips.
			purchaseButton.Enabled = gold >= upgradeDef.GetFinalCost(controller.ActiveCampaignData) && upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);
			BGPurchased.GetSprite().Greyscale = !upgradeDef.IsPurchased && !upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData);
		}

		public void Layout()
		{
		}
	}
}
