/*
 * A larger enchantment-points display: a graphic centred on the origin, an "x" count text to its
 * right, and a background behind both. Clicking the graphic passes the enchantment description to
 * OnClickCallback.
 */
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using System;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	internal class HeroEnchantmentPointsBoxLarge : HeroEnchantmentPointsBoxBase
	{
		/// <summary>
		/// The background is inserted at index 0 so it draws beneath the rest. The hover tooltip
		/// handlers are taken off the graphic, and a click handler is added instead.
		/// </summary>
		public HeroEnchantmentPointsBoxLarge()
		{
			this.addChildAt(this.background, 0);
			this.enchantmentPointsGraphic.Events.MouseEnter -= new DrawableEventDispatcher.EventHandler(this.ShowToolTip);
			this.enchantmentPointsGraphic.Events.MouseExit -= new DrawableEventDispatcher.EventHandler(this.HideToolTip);
			this.enchantmentPointsGraphic.Events.MouseClick += new DrawableEventDispatcher.EventHandler(this.OnClickEvent);
		}

		private void OnClickEvent(Drawable e)
		{
			if (this.OnClickCallback != null)
			{
				this.OnClickCallback(this.CreateEnchantmentDescription());
			}
		}

		/// <summary>
		/// The hero's total disenchant points are formatted with FormatBigNumber and prefixed with
		/// "x". Layout runs again because the text size may have changed.
		/// </summary>
		public override void UpdateEnchantmentPoints(Hero hero)
		{
			this.hero = hero;
			this.enchantmentPointsText.SetText("x" + Utils.FormatBigNumber(hero.TotalDisenchantPoints, false), "Grobold26", "left", 1f);
			this.Layout();
		}

		public override void SetSize(int width, int height)
		{
			this.enchantmentPointsGraphic.SetSize(width, height, 1f);
		}

		/// <summary>
		/// Centres the graphic on the origin using integer halves, so a MaxWidth of 61 gives X =
		/// -30. The text is vertically centred against the graphic's maximum height.
		/// </summary>
		public override void Layout()
		{
			this.enchantmentPointsGraphic.X = (float)(-this.enchantmentPointsGraphic.MaxWidth / 2);
			this.enchantmentPointsGraphic.Y = (float)(-this.enchantmentPointsGraphic.MaxHeight / 2);
			this.enchantmentPointsText.X = this.enchantmentPointsGraphic.X + (float)this.enchantmentPointsGraphic.MaxWidth;
			this.enchantmentPointsText.Y = this.enchantmentPointsGraphic.Y + (this.enchantmentPointsGraphic.MaxHeight - this.enchantmentPointsText.TextHeight) / 2f;
			this.background.X = this.enchantmentPointsGraphic.X + this.enchantmentPointsGraphic.Width / 2f - 10f;
			this.background.Y = this.enchantmentPointsGraphic.Y + this.enchantmentPointsGraphic.Height / 2f - 10f;
		}

		private Drawable background = new Drawable("UIPhone_Character_EnchantBackground");
	}
}
