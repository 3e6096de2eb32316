/*
 * Show copies the loot, titles the dialog with the amount and chest name, and lists the loot
 * grouped by card. OK and back both only hide the dialog. FinishHide, run after the base hide
 * finishes, grants the held loot and then calls the held callback. Both the loot and the callback
 * live only from Show until that FinishHide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Everything found in several chests opened at once, listed by card with how many of each.
	/// The loot is kept when the dialog is closed, then the callback is called.
	/// </summary>
	public class MultiChestOpenDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable lootText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		/// <summary>
		/// Starts empty, so a FinishHide before any Show grants nothing.
		/// </summary>
		private List<UserLootHandler.ChestLootDetails> loot = new List<UserLootHandler.ChestLootDetails>();
		private Action callbackFunction;

		public MultiChestOpenDialog(Drawable parentClip) : base(parentClip)
		{
			name = "MultiChestOpenDialog";
			DialogWidth = 560;
			DialogHeight = 480;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth - 40;
			titleText.X = 20;
			titleText.Y = 20;
			addChild(titleText);

			lootText.TextAreaWidth = DialogWidth - 60;
			// The text area leaves 180 of the height for the title above and the OK button below.
			lootText.TextAreaHeight = DialogHeight - 180;
			lootText.X = 30;
			lootText.Y = 75;
			addChild(lootText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(140);
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), "Grobold20", "left", 1f);
			okButton.X = (DialogWidth - okButton.Width) / 2;
			okButton.Y = DialogHeight - okButton.Height - 25;
			okButton.OnClick = ClickedOK;
			addChild(okButton);
		}

		public void Show(ChestTypeDef chestType, int amount, IEnumerable<UserLootHandler.ChestLootDetails> loot, Action callbackFunction)
		{
			// Turned into a list of its own, so the grant in FinishHide uses the same items that
			// were listed.
			this.loot = loot.ToList();
			this.callbackFunction = callbackFunction;

			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("multi_chest_open_dialog_title").Replace("$(amount)", string.Empty + amount).Replace("$(name)", chestType.Name), "Grobold26", "center", 1f);

			// Same cards are counted together, in the order first found.
			List<string> lines = this.loot
				.GroupBy(item => item.IsChest ? CrusadersGameDataSet.Instance.GetTextDefineByKey("chests_word") : item.CardName)
				.Select(group => group.Key + (group.Count() > 1 ? " x" + group.Count() : string.Empty))
				.ToList();
			// One card per line. For example, loot of A, B, A shows "A x2" and then "B"; a card
			// found once gets no count.
			lootText.SetText(string.Join("\n", lines), "Grobold16", "left", 1f);

			ShowDialog();
		}

		private void ClickedOK()
		{
			Hide();
		}

		public override void BackPressed()
		{
			Hide();
		}

		/// <summary>
		/// The loot is given once, however the dialog is closed.
		/// </summary>
		public override void FinishHide()
		{
			base.FinishHide();
			// After the grant the list is replaced by an empty one, so a repeated FinishHide
			// cannot grant the same loot again.
			if (loot.Count > 0)
			{
				UserData.Instance.LootHandler.AddChestLoots(loot);
				loot = new List<UserLootHandler.ChestLootDetails>();
			}
			if (callbackFunction != null)
			{
				// The callback is cleared before it runs, so a callback that calls Show again
				// keeps the new callback that Show stores.
				Action callback = callbackFunction;
				callbackFunction = null;
				callback();
			}
		}
	}
}
