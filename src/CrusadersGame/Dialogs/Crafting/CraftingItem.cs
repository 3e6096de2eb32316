using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// A recipe in the crafting panel: the card of the item it makes and what it costs, faded
	/// when the player cannot afford it. A click hands the item to OnClick.
	/// </summary>
	public class CraftingItem : Drawable
	{
		public event Action<CraftingItem> OnClick;

		private CrusadersGameController controller;
		private ChestCard card = new ChestCard();
		private List<CraftingCurrency> costIcons = new List<CraftingCurrency>();
		private LootDef loot;

		public CraftingItem(CrusadersGameController controller)
		{
			this.controller = controller;
			addChild(card);
			MouseChildren = false;
			Events.MouseClick += Clicked;
		}

		public ChestCard Card
		{
			get { return card; }
		}

		public LootDef Loot
		{
			get { return loot; }
		}

		public void Init(LootDef loot)
		{
			this.loot = loot;
			card.Init(loot.GetChestCardDef(controller.ActiveCampaignData), true);
			card.Alpha = controller.UserData.CraftingHandler.CanAfford(loot.CraftingCost) ? 1f : 0.5f;

			foreach (CraftingCurrency icon in costIcons)
			{
				icon.RemoveFromParent();
			}
			costIcons.Clear();

			foreach (KeyValuePair<int, int> cost in loot.CraftingCost.MaterialCosts)
			{
				CraftingMaterialDef material = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(cost.Key);
				if (material == null)
				{
					continue;
				}
				CraftingCurrency icon = new CraftingCurrency();
				icon.Init(material.GraphicID, cost.Value, controller.UserData.CraftingHandler.GetCraftingMaterialCount(material) >= cost.Value);
				costIcons.Add(icon);
				addChild(icon);
			}
		}

		/// <summary>
		/// The card fills the cell above a row of costs, never above full size.
		/// </summary>
		public void Layout(int width, int height)
		{
			float costsHeight = costIcons.Count > 0 ? CraftingCurrency.IconSize : 0;
			float scale = Math.Min(1f, Math.Min((width - 10) / CardSlot.CardWidth, (height - costsHeight - 10) / CardSlot.CardHeight));
			card.ScaleX = card.ScaleY = scale;
			AdditionalMouseRect = new UnityEngine.Rect(0, 0, width, height);
			card.X = width / 2f;
			card.Y = 5 + CardSlot.CardHeight * scale / 2f;

			float costsWidth = costIcons.Count * CraftingCurrency.CurrencyWidth;
			for (int i = 0; i < costIcons.Count; i++)
			{
				costIcons[i].X = (width - costsWidth) / 2f + i * CraftingCurrency.CurrencyWidth;
				costIcons[i].Y = 10 + CardSlot.CardHeight * scale;
			}
		}

		/// <summary>
		/// Forgets the click handlers when the item goes back to its pool.
		/// </summary>
		public void Remove()
		{
			OnClick = null;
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
