/*
 * One row of the seat-swap list, showing a hero's portrait, name, three equipment boxes,
 * enchantment and experience point boxes, and a swap button. Rows are pooled, so SetController and
 * Init run on every reuse, and Layout must follow Init. The swap button only forwards this row to
 * OnSwapButtonPressed and leaves the swap itself to the owner.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.Dialogs.HeroDialog
{
	internal class HeroDialogSwapSeatPanelBox : Drawable
	{
		public HeroDialogSwapSeatPanelBox()
		{
			this.seatSwapButton.MatchTextSize = false;
			this.seatSwapButton.SetWidth(70);
			this.seatSwapButton.SetHeight(70);
			// For languages other than English the button shows localised text and widens from 70
			// to 100 pixels; English uses an image instead.
			if (GameSettings.LanguageID != (int)Language.English)
			{
				this.swapText = new Drawable();
				this.swapText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("swap_hero_display_button"), "Grobold16", "left", 1f);
				this.seatSwapButton.MatchTextSize = false;
				this.seatSwapButton.SetWidth(100);
				this.seatSwapButton.SetHeight(70);
			}
			else
			{
				this.swapText = new Drawable("UIPhone_SwapTextTall");
			}
			// The label ignores the mouse so clicks on it reach the button.
			this.swapText.MouseEnabled = false;
			this.swapText.MouseChildren = false;
			this.seatSwapButton.addChild(this.swapText);
			// Centred using the larger of image size and text size, since only one of them is set.
			this.swapText.Y = (this.seatSwapButton.Height - Math.Max(this.swapText.Height, this.swapText.TextHeight)) / 2f;
			this.swapText.X = (this.seatSwapButton.Width - Math.Max(this.swapText.Width, this.swapText.TextWidth)) / 2f;
			this.addChild(this.closeWindowOutOfBounds);
			this.addChild(this.seatInnerBG);
			this.addChild(this.nameText);
			this.addChild(this.seatSwapButton);
			this.addChild(this.enchantmentPointsBox);
			this.addChild(this.experiencePointsBox);
			this.addChild(this.heroPortrait);
			this.seatInnerBG.NineRect = new Rect(0.85f, 0.85f, 0.9f, 0.9f);
			this.seatInnerBG.Height = 85f;
			this.seatSwapButton.OnClick = new ButtonCallback(this.SwapSeatedHero);
		}

		public DrawableButton SeatSwapButton
		{
			get
			{
				return this.seatSwapButton;
			}
		}

		public Hero Hero
		{
			get
			{
				return this.hero;
			}
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
			this.enchantmentPointsBox.SetController(controller);
			this.experiencePointsBox.SetController(controller);
		}

		public void Init(Hero hero)
		{
			this.hero = hero;
			this.nameText.TextAreaWidth = 200f;
			this.nameText.SetText(hero.Def.Name, "Grobold16", "center", 1f);
			this.heroPortrait.Init(hero, this.portraitWidth, this.portraitHeight);
			// Every equipment box is removed and then the first three are re-added, so a reused
			// row never keeps extra children. Boxes are created only on first use.
			foreach (HeroEquipmentBox current in this.heroEquipmentBoxes)
			{
				this.removeChild(current);
			}
			List<LootDef> loot = hero.Loot;
			for (int i = 0; i < 3; i++)
			{
				if (this.heroEquipmentBoxes.Count < i + 1)
				{
					this.heroEquipmentBoxes.Add(new HeroEquipmentBox(this.controller, null, false));
				}
				HeroEquipmentBox heroEquipmentBox = this.heroEquipmentBoxes[i];
				this.addChild(heroEquipmentBox);
				// A hero with fewer than three loot items gets empty boxes for the rest; loot
				// beyond the third is not shown.
				if (loot.Count > i)
				{
					heroEquipmentBox.Init(loot[i], true);
				}
				else
				{
					heroEquipmentBox.InitEmpty();
				}
			}
			this.experiencePointsBox.UpdateExpPoints(hero);
			this.enchantmentPointsBox.UpdateEnchantmentPoints(hero);
		}

		public void Hide()
		{
			this.heroPortrait.Hide();
		}

		/// <summary>
		/// Hooked to the row background so that dragging a row scrolls the list.
		/// </summary>
		public void AddScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch)
		{
			this.seatInnerBG.Events.MouseFlick += flicked;
			this.seatInnerBG.Events.MouseDown += beginTouch;
		}

		/// <summary>
		/// Init must run first, because this reads the first equipment box. Worked example with
		/// width 360 and box width 40: the button X is 280, the free space from the portrait's
		/// right edge (87) is 193, and the reserved row is 5 × 40 + 4 × 10 = 240. So rowX = (193 −
		/// 240) / 2 + 87 = 64, since integer division rounds toward zero.
		/// </summary>
		public void Layout(float width, float height)
		{
			this.seatInnerBG.Width = width;
			this.seatInnerBG.X = 0f;
			this.seatInnerBG.Y = 0f;
			this.heroPortrait.X = this.seatInnerBG.X + 3f;
			this.heroPortrait.Y = (this.seatInnerBG.Height - (float)this.portraitHeight) / 2f;
			this.nameText.X = this.heroPortrait.X + (float)this.portraitWidth;
			this.nameText.Y = 5f;
			this.seatSwapButton.X = width - this.seatSwapButton.Width - 10f;
			this.seatSwapButton.Y = (this.seatInnerBG.Height - this.seatSwapButton.Height) / 2f;
			int boxWidth = (int)this.heroEquipmentBoxes[0].EquipBoxWidth;
			int boxGap = 10;
			int reservedWidth = boxWidth * 5 + boxGap * 4;
			int spaceWidth = (int)(this.seatSwapButton.X - (this.heroPortrait.X + (float)this.portraitWidth));
			int rowX = (spaceWidth - reservedWidth) / 2 + (int)(this.heroPortrait.X + (float)this.portraitWidth);
			for (int i = 0; i < this.heroEquipmentBoxes.Count; i++)
			{
				// Boxes are spaced by box width alone, with the 10-pixel offset added once, giving
				// 74, 114 and 154 in the example above.
				this.heroEquipmentBoxes[i].X = this.heroEquipmentBoxes[i].EquipBoxWidth * (float)i + 10f + (float)rowX;
				this.heroEquipmentBoxes[i].Y = this.nameText.Y + 44f;
			}
			// The enchantment box starts 10 pixels past the last box's right edge (204 in the
			// example), and the experience box starts 10 pixels past the enchantment box.
			int lastBoxRight = (int)(this.heroEquipmentBoxes[this.heroEquipmentBoxes.Count - 1].X + this.heroEquipmentBoxes[this.heroEquipmentBoxes.Count - 1].EquipBoxWidth);
			this.enchantmentPointsBox.X = (float)(lastBoxRight + 10);
			this.enchantmentPointsBox.Y = this.nameText.Y + 44f;
			this.experiencePointsBox.X = this.enchantmentPointsBox.X + this.enchantmentPointsBox.Width + 10f;
			this.experiencePointsBox.Y = this.nameText.Y + 44f;
		}

		public void SwapSeatedHero()
		{
			// A row without a hero ignores the press.
			if (this.hero == null)
			{
				return;
			}
			if (this.OnSwapButtonPressed != null)
			{
				this.OnSwapButtonPressed(this);
			}
		}

		private Drawable swapText;

		/// <summary>
		/// Set by the owning panel; it receives this row so the owner can read its Hero.
		/// </summary>
		public Action<HeroDialogSwapSeatPanelBox> OnSwapButtonPressed;

		public Drawable seatInnerBG = new Drawable("UIPhone_HeroBench_HeroBackground");

		private DrawableButton seatSwapButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);

		private Drawable nameText = new Drawable();

		private Drawable closeWindowOutOfBounds = new Drawable();

		private Hero hero;

		private CrusadersGameController controller;

		private HeroPortrait heroPortrait = new HeroPortrait();

		private HeroEnchantmentPointsBoxBase enchantmentPointsBox = new HeroEnchantmentPointsBoxBase();

		private HeroExperiencePointsBoxBase experiencePointsBox = new HeroExperiencePointsBoxBase();

		private List<HeroEquipmentBox> heroEquipmentBoxes = new List<HeroEquipmentBox>();

		protected int portraitWidth = 84;

		protected int portraitHeight = 70;
	}
}
