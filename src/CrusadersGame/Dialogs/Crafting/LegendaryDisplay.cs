/*
 * Shows an epic or legendary gear card beside the legendary card it can become, with craft or
 * level-up buttons and, for legendaries, an optional disenchant button. Init picks the target: for
 * an epic it takes the first dataset legendary with the same hero, slot and golden flag at level
 * 1, and for a legendary it copies the item one level higher. Buttons come from a pool and are
 * returned by Clear on every Init. A click blocks dialog input and calls the crafting handler. A
 * failure rebuilds the panel, while success plays a CraftAndReplaceAnimation on tmpCard, then
 * refreshes the dialog and calls Init and Layout again with the resulting item.
 */
using Engine;
using System;
using System.Linq;
using Engine.Core;
using UnityEngine;
using Engine.Display;
using CrusadersGame.Defs;
using System.Collections.Generic;
using Engine.Utilities;

using CrusadersGame.GameScreen;

using CrusadersGame.GameScreen.Loot;

namespace CrusadersGame.Dialogs.Crafting
{
	public class LegendaryDisplay : PanelDisplay
	{
		public static readonly int CostsWidth = 230;
		public static readonly int CardPadding = 15;
		public static readonly int ButtonPadding = 15;
		public static readonly int DisenchantHeight = 50;
		CrusadersGame.Defs.LootDef oldLoot;
		CrusadersGame.Defs.LootDef newLoot;
		ChestCard oldCard = new ChestCard();
		ChestCard newCard = new ChestCard();
		Drawable arrow = new Drawable("CampaignDialog_MapIcon_Arrow_Clip");
		ObjectPool<ButtonWithCosts, CrusadersGameController> levelUpButtons = new ObjectPool<ButtonWithCosts, CrusadersGameController>();
		List<ButtonWithCosts> activeButtons = new List<ButtonWithCosts>();
		Drawable noLegendary = new Drawable();
		DrawableButton disenchantButton = new DrawableButton("UIPhone_GenericRedButton", "Disenchant");
		ChestCard tmpCard = new ChestCard();
		CraftAndReplaceAnimation craftAnimation = new CraftAndReplaceAnimation();
		
		public LegendaryDisplay()
		{
			addChild(oldCard);
			addChild(newCard);
			addChild(arrow);

			noLegendary.TextAreaWidth = 400;
			noLegendary.SetText("No Legendary Upgrade\nAvailable For This Gear","Grobold18","center");

			disenchantButton.OnClick = ClickedDisenchant;
		}

		/// <summary>
		/// Returns every pooled button to the pool and detaches it, so each Init starts with no
		/// buttons.
		/// </summary>
		void Clear()
		{
			foreach (var levelUpButton in activeButtons)
			{
				levelUpButton.RemoveFromParent();
				levelUpButtons.ReturnObject(levelUpButton);
			}
			activeButtons.Clear();

		}

		public CrusadersGame.Defs.LootDef OldLoot { get { return oldLoot; } }
		public CrusadersGame.Defs.LootDef NewLoot { get { return newLoot; } }

		public void Init(CrusadersGame.Defs.LootDef oldLoot)
		{
			Clear();

			this.oldLoot = oldLoot;
			oldCard.Init(oldLoot.GetChestCardDef(controller.ActiveCampaignData), true);
			newLoot = null;

			if (oldLoot.RarityValue == Rarity.Epic)
			{
				foreach (var def in CrusadersGameDataSet.Instance.LootDefines)
				{
					if (def.HeroID == oldLoot.HeroID && def.SlotID == oldLoot.SlotID && def.RarityValue == Rarity.Legendary && def.Golden == oldLoot.Golden)
					{
						newLoot = def;
						// The dataset def is used as it is here, unlike the legendary branch
						// below, which works on a Copy.
						newLoot.LegendaryLevel = 1;
						break;
					}
				}
			}

			if (oldLoot.RarityValue == Rarity.Legendary)
			{
				newLoot = oldLoot.Copy();
				newLoot.LegendaryLevel = oldLoot.LegendaryLevel + 1;
			}

			// Taken off on every Init, so it only reappears for a legendary when disenchanting is
			// enabled.
			disenchantButton.RemoveFromParent();

			if (newLoot != null)
			{
				noLegendary.RemoveFromParent();
				newCard.Init(newLoot.GetChestCardDef(controller.ActiveCampaignData), true);

				if (oldLoot.RarityValue == Rarity.Epic)
				{
					var button = levelUpButtons.GetNextObject(controller);
					button.Enabled = true;

					button.SetLayout(ButtonWithCosts.LayoutType.CostsBelow);

					CraftingCostDef costDef = null;
					// Holding at least one free-craft material makes the craft cost exactly one of
					// it; otherwise it costs NextLegendaryCatalystCost catalysts.
					if (controller.UserData.CraftingHandler.GetCraftingMaterialCount(User.UserCraftingHandler.FreeLegendaryCraftDef) > 0)
					{
						costDef = new CraftingCostDef() {
							MaterialCosts = new Dictionary<int, int>() { { User.UserCraftingHandler.FreeLegendaryCraftID, 1 } }
						};
						button.SetButtonText("Free Craft","Grobold26");
					}
					else
					{
						costDef = new CraftingCostDef() {
							MaterialCosts = new Dictionary<int, int>() { { User.UserCraftingHandler.LegendaryCatalystID, controller.UserData.CraftingHandler.NextLegendaryCatalystCost } }
						};
						button.SetButtonText("Craft","Grobold26");
					}
					button.SetCosts(costDef);

					button.Layout();
					button.OnClicked = MakeCraftCall;
					activeButtons.Add(button);
					addChild(button);
				}
				if (oldLoot.RarityValue == Rarity.Legendary)
				{
					// One Level Up button is made for each cost option the handler returns, each
					// carrying its own CraftingCostDef.
					foreach (var costDef in controller.UserData.CraftingHandler.GetLegendaryUpgradeCosts(oldLoot))
					{
						var button = levelUpButtons.GetNextObject(controller);
						button.Enabled = true;

						button.SetLayout(ButtonWithCosts.LayoutType.CostsRight);
						button.SetButtonText("Level Up","Grobold18");
						button.SetCosts(costDef);

						button.OnClicked = MakeCraftCall;
						activeButtons.Add(button);
						addChild(button);
					}

					if (controller.UserData.CraftingHandler.LegendaryDisenchantingEnabled)
					{
						addChild(disenchantButton);
						disenchantButton.Enabled = true;
					}
				}

			}
			else
			{
				addChild(noLegendary);
			}

		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			
			// Reads oldLoot, so Init must have run before any Layout call.
			bool legendaryDisenchant = oldLoot.RarityValue == Rarity.Legendary && controller.UserData.CraftingHandler.LegendaryDisenchantingEnabled;

			// The two card columns share what is left after the costs column, the arrow and four
			// paddings, e.g. width 800 with a 50 px arrow gives (800-230-50-60)/2 = 230.
			int cardWidth = (int)((width - CostsWidth - arrow.Width - CardPadding * 4) / 2f);
			int cardHeight = (height - CardPadding * 2);

			arrow.X = (width - CostsWidth) / 2f;
			arrow.Y = (cardHeight) / 2f;

			// Clamped to 1 so cards only shrink to fit, never grow.
			float cardScale = Math.Min(1, Math.Min(cardWidth / CardSlot.CardWidth, cardHeight / CardSlot.CardHeight));

			oldCard.ScaleX = oldCard.ScaleY = cardScale;
			newCard.ScaleX = newCard.ScaleY = cardScale;

			// Positions are card centers: padding, plus the centering gap inside the column, plus
			// half the scaled card width.
			oldCard.X = (cardWidth - CardSlot.CardWidth * cardScale) / 2f + CardPadding + CardSlot.CardWidth * cardScale * 0.5f;
			oldCard.Y = (cardHeight - CardSlot.CardHeight * cardScale) / 2f + CardSlot.CardHeight * cardScale * 0.5f + CardPadding;

			// The new card uses the rightmost card-width column just left of the costs column.
			newCard.X = width - CostsWidth - cardWidth + (cardWidth - CardSlot.CardWidth * cardScale) / 2f - CardPadding + CardSlot.CardWidth * cardScale * 0.5f;
			newCard.Y = (cardHeight - CardSlot.CardHeight * cardScale) / 2f + CardSlot.CardHeight * cardScale * 0.5f + CardPadding;

			noLegendary.X = newCard.X - noLegendary.TextAreaWidth / 2f;
			noLegendary.Y = newCard.Y - noLegendary.TextHeight / 2f;

			

			// The disenchant button takes a slot in the vertical split, though it is later given
			// its own fixed height.
			var numberOfButtons = activeButtons.Count;
			if (legendaryDisenchant)
			{
				numberOfButtons++;
			}

			if (oldLoot.RarityValue == Rarity.Legendary)
			{
				
				foreach (var button in activeButtons)
				{
					// Buttons split the height evenly, e.g. height 400 with two level-up buttons
					// plus disenchant gives (400-15*4)/3 = 113 px each, and 230*0.45 gives 103 px
					// wide.
					button.SetButtonSize((int)(CostsWidth * 0.45f), (height - CardPadding * (numberOfButtons + 1)) / numberOfButtons);
					button.Layout();
				}
				
				disenchantButton.SetHeight(DisenchantHeight);
			}

			float buttonsHeight = activeButtons.Sum(b => b.Height) + (ButtonPadding * Math.Max(0, numberOfButtons - 1));
			if (legendaryDisenchant)
			{
				buttonsHeight += disenchantButton.Height;
			}

			// Starts the stack so the buttons are centered vertically.
			var buttonStartY = (float)((height - buttonsHeight) / 2f);

			foreach (var button in activeButtons)
			{
				button.X = width - CostsWidth + (CostsWidth - button.Width) / 2f;
				button.Y = buttonStartY;
				buttonStartY += ButtonPadding + button.Height;
				// Disenchant sits under the last button and stretches to the panel's right edge.
				if (legendaryDisenchant && button == activeButtons.Last())
				{
					disenchantButton.X = button.X;
					disenchantButton.SetWidth((int)(width - button.X));
					disenchantButton.Y = buttonStartY;
				}
			}

		}

		void ClickedDisenchant()
		{
			if (dialog.InputBlocked)
			{
				return;
			}

			// Card sheen stops while the confirmation is open; ConfirmDisenchant restores it
			// whatever the answer.
			BlockMaskedCards();
			GameDialogs.Instance.ShowDisenchantDialog(controller.ActiveCampaignData, oldLoot, ConfirmDisenchant);
		}

		void ConfirmDisenchant(bool ok)
		{
			AllowMaskedCards();
			if (ok)
			{
				// Input is blocked and all buttons disabled until the server callback so a second
				// request can't start.
				dialog.BlockInput();
				
				foreach(var b in activeButtons)
				{
					b.Enabled = false;
				}
				disenchantButton.Enabled = false;

				controller.UserData.CraftingHandler.DisenchantLegendary(oldLoot.ID, DisenchantCallback);
			}
		}

		void DisenchantCallback(bool ok)
		{
			if (!ok)
			{
				// On failure the panel is rebuilt from the unchanged item and input is released.
				Init(oldLoot);
				dialog.UnblockInput();

				//Refresh the dialog...
				return;
			}

			ShowDisenchantAnimation();
		}

		/// <summary>
		/// tmpCard stands in for the old card during the animation, so oldCard is hidden and
		/// newCard removed.
		/// </summary>
		void ShowDisenchantAnimation()
		{
			addChild(tmpCard);
			tmpCard.Init(oldLoot.GetChestCardDef(controller.ActiveCampaignData), true);
			tmpCard.MatchOtherCardScreenPosition(oldCard);

			oldCard.Visible = false;

			newCard.RemoveFromParent();

			craftAnimation.OnSwapCard = SwapDisenchantedCard;

			craftAnimation.OnFinished = FinishedDisenchantAnimation;
			craftAnimation.Go(tmpCard, oldCard, dialog, dialog);
		}

		void SwapDisenchantedCard()
		{
			// First throws if the hero has no matching epic for this slot and golden flag.
			var epicLoot = LootDef.GetLootForHero(oldLoot.HeroID).First(def => def.SlotID == oldLoot.SlotID && def.RarityValue == Rarity.Epic && def.Golden == oldLoot.Golden);
			tmpCard.Init(epicLoot.GetChestCardDef(controller.ActiveCampaignData), true);
		}

		void MakeCraftCall(ButtonWithCosts button)
		{
			if (dialog.InputBlocked)
			{
				return;
			}
			dialog.BlockInput();
			foreach (var b in activeButtons)
			{
				b.Enabled = false;
			}
			disenchantButton.Enabled = false;

			if (oldLoot.RarityValue == Rarity.Epic)
			{
				controller.UserData.CraftingHandler.CraftLoot(newLoot.ID, CraftCallback);
			}
			if (oldLoot.RarityValue == Rarity.Legendary)
			{
				// The first material key of the clicked button's costs tells the handler which
				// upgrade option was chosen.
				controller.UserData.CraftingHandler.UpgradeLegendaryLoot(newLoot.ID, button.CostDef.MaterialCosts.First().Key, CraftCallback);
			}
		}

		void CraftCallback(bool ok)
		{
			if (!ok)
			{
				Init(oldLoot);
				dialog.UnblockInput();
				
				//Refresh the dialog...
				return;
			}

			ShowCraftAnimation();
		}


		void ShowCraftAnimation()
		{
			addChild(tmpCard);

			tmpCard.Init(newLoot.GetChestCardDef(controller.ActiveCampaignData), true);
			tmpCard.MatchOtherCardScreenPosition(newCard);

			newCard.RemoveFromParent();

			// The animation object is reused, so the disenchant swap handler must be cleared or it
			// would run on a craft.
			craftAnimation.OnSwapCard = null;

			craftAnimation.OnFinished = FinishedCraftAnimation;
			craftAnimation.Go(tmpCard, oldCard, dialog, dialog);
		}

		void FinishedCraftAnimation()
		{
			dialog.RefreshCardSlots();
			dialog.UpdateCurrency();
			dialog.UpdateHeroItem(newLoot.HeroID);
			dialog.UnblockInput();
			addChild(newCard);
			// The crafted item becomes the new old loot, so the panel now offers the next level;
			// width and height are the size stored by the last Layout.
			Init(newLoot);
			Layout(width, height);
		}

		void FinishedDisenchantAnimation()
		{
			var epicLoot = LootDef.GetLootForHero(oldLoot.HeroID).First(def => def.SlotID == oldLoot.SlotID && def.RarityValue == Rarity.Epic && def.Golden == oldLoot.Golden);

			dialog.RefreshCardSlots();
			dialog.UpdateCurrency();
			dialog.UpdateHeroItem(oldLoot.HeroID);
			dialog.UnblockInput();
			// newCard was removed for the animation and has to be put back before Init shows it
			// again.
			addChild(newCard);
			// After a disenchant the panel shows the matching epic again, offering the craft anew.
			Init(epicLoot);
			Layout(width, height);
		}

		public override void BlockMaskedCards()
		{
			oldCard.StopGoldCardSheen();
			newCard.StopGoldCardSheen();
		}

		public override void AllowMaskedCards()
		{
			oldCard.StartSheenIfGoldCard();
			newCard.StartSheenIfGoldCard();
		}
	}

	

}
