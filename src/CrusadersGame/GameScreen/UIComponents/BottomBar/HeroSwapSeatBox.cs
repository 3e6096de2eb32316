/*
 * Builds one row of the hero swap list: a background, the hero's name, a portrait, three equipment
 * slots, enchantment and experience point boxes, and a swap button. SetController should be called
 * before Init, because Init creates equipment boxes with the stored controller and the point boxes
 * read it. Init can run again on the same box to show another hero, and Layout then places the
 * children for a given width. Pressing the swap button raises OnSwapButtonPressed with this box,
 * but only after a hero has been set.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	// seated / swap hero box in the Hero Swap Seat window
	class HeroSwapSeatBox : Drawable
	{
		/// <summary>
		/// Raised by SwapSeatedHero with this box as the argument; if it is left null, a press does
		/// nothing.
		/// </summary>
		public Action<HeroSwapSeatBox> OnSwapButtonPressed;

		private Hero hero;
		private CrusadersGameController controller;
		public Drawable seatInnerBG = new Drawable("SwapHero_InnerBackground");
		private DrawableButton seatSwapButton = new DrawableButton("SwapHero_SwapButton_BG", String.Empty);
		private Drawable nameText = new Drawable();
		private Drawable closeWindowOutOfBounds = new Drawable();

		// hero info
		private HeroPortrait heroPortrait = new HeroPortrait();
		private HeroEnchantmentPointsBoxBase enchantmentPointsBox = new HeroEnchantmentPointsBoxBase();
		private HeroExperiencePointsBoxBase experiencePointsBox = new HeroExperiencePointsBoxBase();
		/// <summary>
		/// Grows to three boxes on the first Init and is reused after that; every Init detaches the
		/// boxes and attaches them again.
		/// </summary>
		private List<HeroEquipmentBox> heroEquipmentBoxes = new List<HeroEquipmentBox>();

		int portraitWidth = 42;
		int portraitHeight = 60;

		public HeroSwapSeatBox()
		{
			addChild(closeWindowOutOfBounds);
			addChild(seatInnerBG);
			addChild(nameText);
			addChild(seatSwapButton);
			addChild(enchantmentPointsBox);
			addChild(experiencePointsBox);
			addChild(heroPortrait);
			// Nine-slice rect, so the background can stretch to the width given in Layout.
			seatInnerBG.NineRect = new UnityEngine.Rect(0.85f, 0.85f, 0.9f, 0.9f);
			seatSwapButton.OnClick += SwapSeatedHero;
		}

		public DrawableButton SeatSwapButton
		{
			get { return seatSwapButton; }
		}

		public Hero Hero
		{
			get { return hero; }
		}

		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
			enchantmentPointsBox.SetController(controller);
			experiencePointsBox.SetController(controller);
		}

		public void Init(Hero hero)
		{
			this.hero = hero;

			nameText.TextAreaWidth = 80;
			nameText.SetText(hero.Def.Name, "Verdana10", "left", 1f);

			heroPortrait.Init(hero, portraitWidth, portraitHeight);
			// The portrait is scaled from an 80-unit base: 42/80 = 0.525 across and 60/80 = 0.75
			// down.
			heroPortrait.ScaleX = portraitWidth / 80f;
			heroPortrait.ScaleY = portraitHeight / 80f;

			foreach(HeroEquipmentBox box in heroEquipmentBoxes)
				removeChild(box);

			List<LootDef> gear = hero.Loot;

			// There are always three slots: with two loot items, slots 0 and 1 show gear and slot
			// 2 is shown empty; loot beyond the third item is not shown.
			for(int i = 0; i < 3; i++)
			{
				if(heroEquipmentBoxes.Count < i + 1)
					heroEquipmentBoxes.Add(new HeroEquipmentBox(controller));

				HeroEquipmentBox gearBox = heroEquipmentBoxes[i];
				addChild(gearBox);

				if(gear.Count > i)
					gearBox.Init(gear[i], true);
				else
					gearBox.InitEmpty();
			}

			experiencePointsBox.UpdateExpPoints(hero);
			enchantmentPointsBox.UpdateEnchantmentPoints(hero);
		}

		public void Hide()
		{
			heroPortrait.Hide();
		}

		public void AddScrollPaneEvents(DrawableEventDispatcher.FlickEventHandler flicked, DrawableEventDispatcher.EventHandler beginTouch)
		{
			seatInnerBG.Events.MouseFlick += flicked;
			seatInnerBG.Events.MouseDown += beginTouch;
		}

		public void Layout(float width)
		{
			seatInnerBG.Width = width;

			heroPortrait.X = 15f;
			heroPortrait.Y = 12f;

			nameText.X = heroPortrait.X + portraitWidth;
			nameText.Y = 2;

			// position equipment boxes
			for(int i = 0; i < heroEquipmentBoxes.Count; i++)
			{
				// Boxes sit side by side from x = 65; with a box width of 30, the third box lands
				// at 30*2 + 65 = 125.
				heroEquipmentBoxes[i].X = heroEquipmentBoxes[i].Width * i + 10f + 55f;
				heroEquipmentBoxes[i].Y = nameText.Y + 46;
			}

			seatSwapButton.X = 2;
			seatSwapButton.Y = nameText.Y + portraitHeight;

			// The enchantment box sits right of the swap button, with a gap of half its own width,
			// and is centred on the button vertically.
			enchantmentPointsBox.X = seatSwapButton.X + seatSwapButton.Width + enchantmentPointsBox.Width / 2f;
			enchantmentPointsBox.Y = seatSwapButton.Y + seatSwapButton.Height / 2f;
			experiencePointsBox.X = enchantmentPointsBox.X + enchantmentPointsBox.Width + 10f;
			experiencePointsBox.Y = enchantmentPointsBox.Y;
		}

		public void SwapSeatedHero()
		{
			// Ignores presses that come before Init has assigned a hero.
			if(hero == null)
				return;

			if(OnSwapButtonPressed != null)
				OnSwapButtonPressed(this);
		}
	}
}
