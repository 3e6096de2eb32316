/*
 * Show builds one button per choosable amount for a stack. A click goes to AmountChosen, which
 * asks the loot handler for that many chests. LootArrived then closes the dialog, lowers the
 * stack's count and hands the loot to the multi-chest open dialog. chestType and parentStack are
 * set by Show and read by the later callbacks, so Show must run before any button can be clicked.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// How many chests of a stack to open at once. Choosing an amount asks the server for that
	/// many chests' loot and shows it all in the MultiChestOpenDialog.
	/// </summary>
	public class MultiChestAmountDialog : Dialog
	{
		/// <summary>
		/// Only the amounts strictly below the stack's count get their own button. For example, a
		/// stack of 25 shows x5, x10 and an all button for 25.
		/// </summary>
		private static readonly int[] Amounts = { 5, 10, 25, 50 };

		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		private List<DrawableButton> amountButtons = new List<DrawableButton>();

		private ChestTypeDef chestType;
		private ChestStack parentStack;
		/// <summary>
		/// Set while a loot request is out, so a second click cannot send another one. It is
		/// cleared by Show and when the loot arrives.
		/// </summary>
		private bool waiting;

		public MultiChestAmountDialog(Drawable parentClip) : base(parentClip)
		{
			name = "MultiChestAmountDialog";
			DialogWidth = 480;
			DialogHeight = 260;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 60;
			titleText.X = 30;
			titleText.Y = 20;
			addChild(titleText);

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);
		}

		/// <summary>
		/// One button per amount the stack holds, and one for the whole stack.
		/// </summary>
		public void Show(ChestTypeDef chestType, ChestStack parentStack)
		{
			this.chestType = chestType;
			this.parentStack = parentStack;
			waiting = false;

			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("multi_chest_amount_dialog_title").Replace("$(name)", chestType.Name), "Grobold22", "center", 1f);

			// Buttons from an earlier Show are removed, so reopening the dialog for another stack
			// leaves none of the old ones.
			foreach (DrawableButton button in amountButtons)
			{
				button.RemoveFromParent();
			}
			amountButtons.Clear();

			List<int> amounts = new List<int>();
			foreach (int amount in Amounts)
			{
				if (amount < parentStack.Count)
				{
					amounts.Add(amount);
				}
			}
			// The whole stack is always offered, last. Since only smaller amounts were kept above,
			// it never repeats one of them; a stack of 7 gives x5 and all (7). A stack of 0 still
			// gets an all button for 0, which AmountChosen ignores.
			amounts.Add(parentStack.Count);

			// Each button is 80 wide and starts 90 after the previous one, beginning at x 20. The
			// most buttons there can be is five, and the fifth ends at 20 + 4 × 90 + 80 = 460,
			// inside the 480 width.
			float x = 20;
			foreach (int amount in amounts)
			{
				DrawableButton button = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
				button.MatchTextSize = false;
				button.SetWidth(80);
				button.SetButtonText(amount == parentStack.Count ? CrusadersGameDataSet.Instance.GetTextDefineByKey("multi_chest_amount_dialog_all_button").Replace("$(amount)", string.Empty + amount) : "x" + amount, "Grobold18", "left", 1f);
				// Copied into a local so each button's handler keeps its own amount.
				int chosen = amount;
				button.OnClick = () => AmountChosen(chosen);
				button.X = x;
				button.Y = DialogHeight - button.Height - 40;
				addChild(button);
				amountButtons.Add(button);
				x += 90;
			}

			ShowDialog();
		}

		private void AmountChosen(int amount)
		{
			// Clicks are ignored while a request is pending, and for amounts of zero or less, such
			// as the all button of an empty stack.
			if (waiting || amount <= 0)
			{
				return;
			}
			waiting = true;

			Action<List<UserLootHandler.ChestLootDetails>> lootArrived = loot => LootArrived(amount, loot);
			// Types 1 and 2 are the silver and gold chests; the rest open as generic chests, as a
			// single dragged chest does.
			if (chestType.ID <= 2)
			{
				UserData.Instance.LootHandler.GetChestLoot(chestType.ID == 2, amount, lootArrived);
			}
			else
			{
				UserData.Instance.LootHandler.OpenGenericChest(chestType, amount, lootArrived);
			}
		}

		private void LootArrived(int amount, List<UserLootHandler.ChestLootDetails> loot)
		{
			// The dialog closes even when the loot is null, so a failed request leaves the stack's
			// count as it was.
			waiting = false;
			Hide();
			if (loot == null)
			{
				return;
			}
			// The count drops by the number opened and never goes below 0. For example, 12 minus
			// 10 leaves 2.
			parentStack.Count = Math.Max(0, parentStack.Count - amount);
			// The loot is not granted here; the open dialog grants it when it is closed.
			GameDialogs.Instance.ShowMultiChestOpenDialog(chestType, amount, loot, null);
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
