using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// One group of shared trinkets in the trinkets tab: a titled box holding the trinkets of the
	/// group the player owns, a star on each new one. Clicking a trinket marks it seen and reports
	/// the change in stars through SetActiveStarCountCallback.
	/// </summary>
	class InventoryTrinketBoxLarge : Drawable
	{
		private const int Columns = 4;
		private const int BoxWidth = 260;

		public Action<int> SetActiveStarCountCallback;

		private Drawable background = new Drawable("UIPhone_HeroBench_HeroBackground");
		private Drawable title = new Drawable();
		private List<HeroEquipmentBox> trinketBoxes = new List<HeroEquipmentBox>();
		private List<StarItem> stars = new List<StarItem>();
		private List<LootDef> loot = new List<LootDef>();
		private UserData userData;
		private CrusadersGameController controller;
		private bool eventsAdded;

		public InventoryTrinketBoxLarge()
		{
			background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
			background.Width = BoxWidth;
			background.Height = 130;
			addChild(background);
			addChild(title);
		}

		public void Init(string titleText, List<LootDef> loot, UserData userData, CrusadersGameController controller)
		{
			this.loot = loot;
			this.userData = userData;
			this.controller = controller;
			title.SetText(titleText, "Grobold16", "left", 1f);
			if (!eventsAdded)
			{
				userData.EventDispatcher.LootGained += LootGained;
				eventsAdded = true;
			}
			UpdateTrinkets();
		}

		private void LootGained(UserData e, LootDef data)
		{
			if (loot.Contains(data))
			{
				UpdateTrinkets();
				if (data.IsNewItem && SetActiveStarCountCallback != null)
				{
					SetActiveStarCountCallback(1);
				}
			}
		}

		private void UpdateTrinkets()
		{
			foreach (HeroEquipmentBox box in trinketBoxes)
			{
				box.RemoveFromParent();
			}
			foreach (StarItem star in stars)
			{
				star.Hide();
			}

			int i = 0;
			foreach (LootDef trinket in loot)
			{
				// A trinket dealt from a chest this session counts on its define, not in the loaded loot.
				if (userData.LootHandler.GetLootCount(trinket) <= 0 && trinket.Count <= 0)
				{
					continue;
				}
				if (trinketBoxes.Count <= i)
				{
					HeroEquipmentBox newBox = new HeroEquipmentBox(controller);
					newBox.OnIconClick = TrinketClicked;
					trinketBoxes.Add(newBox);
					stars.Add(new StarItem(false));
				}
				HeroEquipmentBox box = trinketBoxes[i];
				box.Init(trinket, true);
				box.X = 10 + (i % Columns) * (box.EquipBoxWidth + 5);
				box.Y = title.Y + title.TextHeight + 10 + (i / Columns) * (box.EquipBoxHeight + 5);
				addChild(box);
				if (trinket.IsNewItem)
				{
					stars[i].Show(this, new Vector2(box.X + box.EquipBoxWidth - stars[i].Width / 2, box.Y));
				}
				i++;
			}
			title.X = 10;
			title.Y = 5;
		}

		private void TrinketClicked(LootDef trinket)
		{
			if (trinket.IsNewItem)
			{
				trinket.IsNewItem = false;
				UpdateTrinkets();
				if (SetActiveStarCountCallback != null)
				{
					SetActiveStarCountCallback(-1);
				}
			}
		}
	}
}
