using System;
using CrusadersGame.GameScreen;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// A row of the crafting dialog's hero list: the hero's portrait and name. A click hands the
	/// row to OnClick; rows of the heroes not chosen are greyed out.
	/// </summary>
	public class HeroItem : Drawable
	{
		public static readonly int ItemWidth = 220;
		public static readonly int ItemHeight = 80;

		public Action<HeroItem> OnClick;

		private CrusadersGameController controller;
		private Drawable background = new Drawable("UIPhone_HeroBench_Tab");
		private UniformScaledGraphic portrait = new UniformScaledGraphic(ItemHeight - 10, ItemHeight - 10);
		private Drawable nameText = new Drawable();
		private Hero hero;

		public HeroItem(CrusadersGameController controller)
		{
			this.controller = controller;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = ItemWidth;
			background.Height = ItemHeight;
			addChild(background);

			portrait.X = 5;
			portrait.Y = 5;
			addChild(portrait);

			nameText.TextAreaWidth = ItemWidth - ItemHeight - 10;
			nameText.X = ItemHeight + 5;
			addChild(nameText);

			MouseChildren = false;
			AdditionalMouseRect = new Rect(0, 0, ItemWidth, ItemHeight);
			Events.MouseClick += Clicked;
		}

		public Hero Hero
		{
			get { return hero; }
		}

		public void Init(Hero hero)
		{
			this.hero = hero;
			portrait.SetGraphicByID(hero.Def.PortraitGraphic);
			nameText.SetText(hero.Def.Name, "Grobold18", "left", 1f);
			nameText.Y = (ItemHeight - nameText.TextHeight) / 2f;
		}

		public void GreyOut()
		{
			Alpha = 0.5f;
		}

		public void UnGreyOut()
		{
			Alpha = 1f;
		}

		/// <summary>
		/// Forgets the click handler when the row goes back to its pool.
		/// </summary>
		public void Remove()
		{
			OnClick = null;
			RemoveFromParent();
		}

		private void Clicked(Drawable d)
		{
			if (OnClick != null)
			{
				OnClick(this);
			}
		}
	}
}
