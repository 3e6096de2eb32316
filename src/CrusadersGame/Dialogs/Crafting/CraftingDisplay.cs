/*
 * Shows the crafting recipes available for one card slot and runs the craft sequence inside the
 * dialog's slide-up panel. Recipe items come from a pool and are laid out in a grid; clicking an
 * affordable one clones its card, animates it to the center and shows a Craft button with costs.
 * Crafting calls the crafting handler; on success the panel lowers and a replace animation plays,
 * then the dialog refreshes slots, currency and the hero row. Input stays blocked from the click
 * until each step's end, and is released on every failure path.
 */
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using System.Collections.Generic;
using System.Linq;
using System;

namespace CrusadersGame.Dialogs.Crafting
{
	public class CraftingDisplay : PanelDisplay
	{
		public static readonly int CardPadding = 10;
		public static readonly int Columns = 4;
		public static readonly int Rows = 1;

		ObjectPool<CraftingItem, CrusadersGameController> craftingItemPool = new ObjectPool<CraftingItem, CrusadersGameController>();
		List<CraftingItem> craftingItems = new List<CraftingItem>();

		ButtonWithCosts craftButton;

		List<LootDef> availableLoot;
		CardSlot originalLoot;

		Drawable noLootText = new Drawable();

		LootDef selectedRecipe;

		CardToCenterAnimation centerAnimation = new CardToCenterAnimation();
		CraftAndReplaceAnimation craftAnimation = new CraftAndReplaceAnimation();

		ChestCard selectedCard = new ChestCard();

		public CraftingDisplay ()
		{
			noLootText.SetText("No Available Recipes", "Grobold26", "center", 1f);
		}

		public void Init (CardSlot originalLoot, IEnumerable<LootDef> availableLoot)
		{
			if (craftButton == null)
			{
				craftButton = new ButtonWithCosts(controller);
				craftButton.OnClicked = MakeCraftCall;
			}

			Clear();

			craftButton.Enabled = true;
			craftButton.SetButtonText("Craft", "Grobold26");

			this.originalLoot = originalLoot; //Don't call PopCard as we're already down. If we do that we'll just request another one. It's just a small optimization.

			this.availableLoot = new List<LootDef>();

			// Walking the input backwards and inserting each item at index 0 leaves craftingItems
			// in the input's own order.
			foreach (LootDef loot in availableLoot.Reverse())
			{
				CraftingItem craftingItem = craftingItemPool.GetNextObject(controller);
				craftingItem.OnClick += ItemClicked;

				craftingItem.Init(loot);

				addChild(craftingItem);

				craftingItems.Insert(0, craftingItem);

				this.availableLoot.Add(loot);
			}

			// The placeholder text shows only when no recipe matched.
			if (this.availableLoot.Count == 0)
				addChild(noLootText);
			else
				noLootText.RemoveFromParent();

			dialog.UpdateCurrency();
		}

		void ItemClicked (CraftingItem item)
		{
			if (dialog.InputBlocked)
				return;
			dialog.BlockInput();

			// Unaffordable recipes release the block at once and change nothing.
			if (!item.Loot.CraftingCost.CanAfford(controller.ActiveCampaignData))
			{
				dialog.UnblockInput();
				return;
			}

			selectedRecipe = item.Loot;

			selectedCard.Init(item.Loot.GetChestCardDef(controller.ActiveCampaignData), true);

			addChild(selectedCard);
			selectedCard.MatchOtherCardScreenPosition(item.Card);
			centerAnimation.OnFinished = FinishedCardToCenter;
			// The recipe grid is cleared right away; the button appears only when the card reaches
			// the center.
			centerAnimation.Go(selectedCard, width, height, CardPadding, 0.3f);

			ClearCraftingItems();
		}

		void FinishedCardToCenter()
		{
			CraftingCostDef costs = selectedRecipe.CraftingCost;

			addChild(craftButton);
			craftButton.SetCosts(costs);
			craftButton.Layout();

			// Puts the button 20 units right of the card's center plus half its scaled width,
			// vertically centered in the panel.
			craftButton.X = selectedCard.X + CardSlot.CardWidth * selectedCard.ScaleX*0.5f + 20;
			craftButton.Y = (height - craftButton.Height) / 2f;

			dialog.UnblockInput();
		}

		void MakeCraftCall (ButtonWithCosts button)
		{
			if (dialog.InputBlocked)
				return;
			dialog.BlockInput();

			craftButton.Enabled = false;

			// Input stays blocked until CraftCallback, or CraftAnimationFinished on success.
			controller.UserData.CraftingHandler.CraftLoot(selectedRecipe.ID, CraftCallback);
		}

		void CraftCallback (bool ok)
		{
			if (!ok)
			{
				// A failed craft rebuilds the recipe list from the stored slot and list and frees
				// input.
				Init(originalLoot, availableLoot);
				dialog.UnblockInput();
				return;
			}

			ClearCraftPanel();

			// Lowering the panel before the replace animation lets the card fly back over the
			// slots.
			dialog.SlidePanelDown();

			craftAnimation.OnFinished = CraftAnimationFinished;
			craftAnimation.Go(selectedCard, originalLoot, dialog, dialog);
		}

		void CraftAnimationFinished()
		{
			dialog.RefreshCardSlots();

			dialog.UpdateCurrency();

			dialog.UpdateHeroItem(selectedRecipe.HeroID);
			
			dialog.UnblockInput();
		}

		public override void Layout (int width, int height)
		{
			base.Layout(width, height);

			for (int i = 0; i < craftingItems.Count; ++i)
			{
				// Grid cells are width/Columns wide (integer division); with width 800 item 5 goes
				// to X = 200 * 1 and row floor(5/4) = 1.
				craftingItems[i].X = width / Columns *  (i % Columns);
				craftingItems[i].Y = height / Rows * (float)Math.Floor(((float)i / Columns));

				craftingItems[i].Layout(width/Columns, height/Rows);
			}

			noLootText.X = (width - noLootText.TextAreaWidth) / 2f;
			noLootText.Y = (height - noLootText.TextHeight) / 2f;
		}

		void Clear()
		{
			ClearCraftingItems();
			selectedCard.RemoveFromParent();
			ClearCraftPanel();
		}

		void ClearCraftPanel()
		{
			if (craftButton != null)
			{
				craftButton.Clear();
				craftButton.RemoveFromParent();
			}
		}

		void ClearCraftingItems()
		{
			foreach (CraftingItem item in craftingItems)
			{
				item.Remove();
				item.RemoveFromParent();
				craftingItemPool.ReturnObject(item);
			}
			craftingItems.Clear();
		}

		/// <summary>
		/// Stops gold sheens on every recipe card; the dialog calls this while the panel moves
		/// inside its masked layer.
		/// </summary>
		public override void BlockMaskedCards ()
		{
			foreach (CraftingItem item in craftingItems)
				item.Card.StopGoldCardSheen();
		}
		public override void AllowMaskedCards ()
		{
			foreach (CraftingItem item in craftingItems)
				item.Card.StartSheenIfGoldCard();
		}
	}
}
