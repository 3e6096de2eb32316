using UnityEngine;
using System.Collections.Generic;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using Engine.Core;
using CrusadersGame.User;
using System;

namespace CrusadersGame.Dialogs.PackageDeals
{
	/// <summary>
	/// Display of a single package deal type (coins, power, hero, etc)
	/// </summary>
	public class PackageDealsSingleLayout : Drawable
	{
		/// <summary>
		/// Callback for a specific deal being purchased
		/// </summary>
		public Action<UserPackageDealsHandler.PackageDealDetails> OnPurchase;

		/// <summary>
		/// The dialog that is the parent of this single deal display
		/// </summary>
		private PackageDealsDialog parentDialog;

		/// <summary>
		/// Deal details associated with this display
		/// </summary>
		private UserPackageDealsHandler.PackageDealDetails details;

		/// <summary>
		/// Background art
		/// </summary>
		private Drawable background = new Drawable();

		/// <summary>
		/// Title text associated with this deal
		/// </summary>
		private Drawable titleText = new Drawable();

		/// <summary>
		/// Text with the value of reward and cost
		/// </summary>
		private Drawable valueText = new Drawable();

		/// <summary>
		/// Timer text for how much time left on this deal
		/// </summary>
		private Drawable timerText = new Drawable();

		/// <summary>
		/// Purchase button for buying this package
		/// </summary>
		private DrawableButton purchaseButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		/// <summary>
		/// Width of purchase button
		/// </summary>
		private int buttonWidth = 270;

		/// <summary>
		/// Loot box display art
		/// </summary>
		private PackageDealLootBox chests = new PackageDealLootBox();

		/// <summary>
		/// Lootbox display for the loot associated with this deal
		/// </summary>
		private List<PackageDealLootBox> lootBoxes = new List<PackageDealLootBox>();

		/// <summary>
		/// Constructor
		/// </summary>
		public PackageDealsSingleLayout()
		{
			// Children are drawn in the order added, so the background goes first and the title,
			// button and timer sit on top of it. Loot boxes, chests and value text are added later
			// in Init.
			addChild(background);
			addChild(titleText);
			addChild(purchaseButton);
			addChild(timerText);

			purchaseButton.MatchTextSize = false;
			purchaseButton.SetWidth(buttonWidth);
			purchaseButton.SetHeight(90);
			purchaseButton.OnClick = PurchaseClicked;
		}

		/// <summary>
		/// Responds to the purchase button being clicked
		/// </summary>
		private void PurchaseClicked()
		{
			if (OnPurchase != null)
			{
				OnPurchase(details);
			}
		}

		/// <summary>
		/// Initializes this display from a given deal details
		/// </summary>
		/// <param name="parentDialog"></param>
		/// <param name="details"></param>
		public void Init(PackageDealsDialog parentDialog, UserPackageDealsHandler.PackageDealDetails details)
		{
			this.details = details;
			this.parentDialog = parentDialog;
			background.LoadFromGraphicID(details.BackgroundGraphicID);

			// Language 1 uses a prebuilt title graphic. Every other language renders the localized
			// title text into a 280-wide area.
			if (GameSettings.LanguageID == (int)Language.English)
			{
				titleText.LoadFromGraphicID(details.TitleGraphicID);
			}
			else
			{
				titleText.TextAreaWidth = 280;
				titleText.SetText(details.TitleText, "Grobold26", "center");
			}
			titleText.X = 15;
			titleText.Y = 200;

			int totalLootWidth = 330;
			int iconBoost = 55;
			int lootWidth = 140;
			int lootSpacing = 10;

			//update the list of lootboxes to know have to many and to have the correct number of loot boxes
			for (int i = 0; i < lootBoxes.Count; i++)
			{
				// Old loot boxes are detached so a deal with fewer rewards doesn't leave stale
				// boxes on screen. The list keeps them so later Init calls can reuse them.
				removeChild(lootBoxes[i]);
			}

			for (int i = 0; i < details.Loot.Count; i++)
			{
				PackageDealLootBox lootBox = null;
				if (lootBoxes.Count > i)
				{
					lootBox = lootBoxes[i];
				}
				else
				{
					lootBox = new PackageDealLootBox();
					lootBoxes.Add(lootBox);
				}
				lootBox.Init(details.Loot[i], lootWidth, lootWidth, true);

				// Boxes run left to right from x 330, one every 150 units. For example, the third
				// box (i = 2) lands at 330 + 2 * 150 = 630.
				lootBox.X = totalLootWidth + (i * (lootWidth + lootSpacing));
				lootBox.Y = iconBoost;
				addChild(lootBox);
			}

			chests.InitAsChests(details.ChestTypeID, details.Chests, lootWidth, lootWidth);
			chests.Y = iconBoost;
			// The chest box always goes right after the last loot box. With 2 loot items it lands
			// at 330 + 2 * 150 = 630.
			chests.X = totalLootWidth + (details.Loot.Count * (lootWidth + lootSpacing));
			// Adding a child that is already attached on a repeat Init depends on how addChild
			// treats duplicates.
			addChild(chests);

			valueText.TextAreaWidth = 500;
			valueText.Y = chests.Y + lootWidth + 100;
			valueText.X = 375;

			//In the instance where this value text has text with "$" in it it's because it's using new lootbox costs
			//and doesn't need the "$" sign in front of it.
			string valueTextString = details.ValueText;
			string detailValue = details.Value.ToString();
			string detailsCostAmount = details.Cost.ToString();

			// A non-empty DisplayCost means the premium item supplies an already formatted price.
			// Both the cost and the value are taken from it instead of the raw deal numbers.
			if (details.PremiumItem.DisplayCost != string.Empty)
			{
				valueTextString = valueTextString.Replace("$", string.Empty);
				detailsCostAmount = details.PremiumItem.DisplayCost;
				detailValue = details.PremiumItem.GetDisplayValue(details.ValueMultiplier);
			}

			// The template's VALUE and COST placeholders are filled only after the "$" handling
			// above. That way a stripped "$" cannot come back from a substituted value.
			valueTextString = valueTextString.Replace("VALUE", detailValue).Replace("COST", detailsCostAmount);
			valueText.SetText(valueTextString, "Grobold36", "center");

			addChild(valueText);

			purchaseButton.X = 500;
			// The button is anchored 30 units above the bottom of the parent dialog. This means
			// parentDialog.DialogHeight must already be final when Init runs.
			purchaseButton.Y = parentDialog.DialogHeight - purchaseButton.Height - 30;

			purchaseButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_now_button"), "Grobold26");

			// The button widens only when localized text overflows the default 270 width. It gets
			// 10 units of padding and never shrinks below 270.
			if (purchaseButton.Text.TextWidth > buttonWidth)
			{
				purchaseButton.SetWidth((int)purchaseButton.Text.TextWidth + 10);
			}

			timerText.TextAreaWidth = 320;
			// With TextAreaWidth fixed at 320 this always evaluates to 0. It only centers if the
			// area width is changed.
			timerText.X = (320 - timerText.TextAreaWidth) / 2;
			timerText.Y = 435;

			string starter = CrusadersGameDataSet.Instance.GetTextDefineByKey("starter_pack_time_limit");

			timerText.SetText(starter + " " + Utils.FormatTime(details.TimeRemaining.TimeRemaining, false, false), "Grobold22", "center");
		}
	}
}
