using System;
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// A hero's enchantment points: an icon with the count beside it. Hovering the icon shows
	/// what the points do in the coloured tooltip; the Large variant shows it on click instead.
	/// </summary>
	internal class HeroEnchantmentPointsBoxBase : Drawable
	{
		protected UniformScaledGraphic enchantmentPointsGraphic = new UniformScaledGraphic(40, 40);
		protected Drawable enchantmentPointsText = new Drawable();
		protected Hero hero;
		protected CrusadersGameController controller;

		/// <summary>
		/// Handed the description of the points when the box is clicked (Large variant).
		/// </summary>
		public Action<string> OnClickCallback;

		public HeroEnchantmentPointsBoxBase()
		{
			enchantmentPointsGraphic.SetGraphicByName("Icon_EnchantmentPoints");
			addChild(enchantmentPointsGraphic);
			addChild(enchantmentPointsText);

			enchantmentPointsGraphic.Events.MouseEnter += new DrawableEventDispatcher.EventHandler(this.ShowToolTip);
			enchantmentPointsGraphic.Events.MouseExit += new DrawableEventDispatcher.EventHandler(this.HideToolTip);
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public virtual void UpdateEnchantmentPoints(Hero hero)
		{
			this.hero = hero;
			enchantmentPointsText.SetText("x" + Utils.FormatBigNumber(hero.TotalDisenchantPoints, false), "Grobold16", "left", 1f);
			Layout();
		}

		public virtual void SetSize(int width, int height)
		{
			enchantmentPointsGraphic.SetSize(width, height);
		}

		/// <summary>
		/// Icon at the origin, the count to its right, centred on it.
		/// </summary>
		public virtual void Layout()
		{
			enchantmentPointsGraphic.X = 0;
			enchantmentPointsGraphic.Y = 0;
			enchantmentPointsText.X = enchantmentPointsGraphic.MaxWidth;
			enchantmentPointsText.Y = (enchantmentPointsGraphic.MaxHeight - enchantmentPointsText.TextHeight) / 2f;
		}

		/// <summary>
		/// How many points the hero has, counting those shared from the seat.
		/// </summary>
		public string GetDescription()
		{
			if (hero == null)
			{
				return string.Empty;
			}
			return hero.Def.Name + " has " + Utils.FormatBigNumber(hero.TotalDisenchantPoints, false) + " enchantment points (" + hero.LocalDisenchantPoints + " of their own). Each point adds " + Utils.FormatBigNumber(hero.GetDisenchantEffectiveness(), false) + "% DPS.";
		}

		public string GetEffectDescription()
		{
			if (hero == null)
			{
				return string.Empty;
			}
			return "x" + Utils.FormatBigNumber(hero.DisenchantMult, false) + " DPS";
		}

		protected string CreateEnchantmentDescription()
		{
			return GetDescription() + "\n" + GetEffectDescription();
		}

		protected void ShowToolTip(Drawable e)
		{
			if (hero == null || controller == null)
			{
				return;
			}
			ToolTipData data = new ToolTipData(controller);
			data.BuildFrom(CrusadersGameDataSet.Instance.GetTextDefineByKey("hero_list_item_ep_tooltip_name"), CreateEnchantmentDescription(), hero);
			Dialogs.GameDialogs.Instance.ShowColoredToolTip(data, ScreenX, ScreenY);
		}

		protected void HideToolTip(Drawable e)
		{
			Dialogs.GameDialogs.Instance.HideColoredToolTip();
		}
	}
}
