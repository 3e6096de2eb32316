/*
 * A fixed 500 by 280 box is built once in the constructor. Show fills in the description and opens
 * the dialog. OK, Cancel and Back each hide the dialog first, then pass true or false to the
 * callback stored by the latest Show.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// Confirms disenchanting a legendary item back to its epic, and says how many crafting
	/// materials it gives back. The callback gets true for Disenchant, false for Cancel.
	/// </summary>
	public class DisenchantDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable descText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);
		private DrawableButton cancelButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		/// <summary>
		/// If null, the buttons only hide the dialog.
		/// </summary>
		private Action<bool> callbackFunction;

		public DisenchantDialog(Drawable parentClip) : base(parentClip)
		{
			name = "DisenchantDialog";
			DialogWidth = 500;
			DialogHeight = 280;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("disenchant_dialog_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			descText.TextAreaWidth = DialogWidth - 60;
			descText.TextAreaHeight = 120;
			descText.X = 30;
			descText.Y = 80;
			addChild(descText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(150);
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("disenchant_dialog_button"), "Grobold20", "left", 1f);
			cancelButton.MatchTextSize = false;
			cancelButton.SetWidth(150);
			cancelButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("cancel_button"), "Grobold20", "left", 1f);

			// Three equal gaps share the width left by the buttons. With both buttons 150 wide,
			// (500 - 300) / 3 = 66 by integer division, which puts OK at x 66 and Cancel at x 282.
			int gap = (int)(DialogWidth - okButton.Width - cancelButton.Width) / 3;
			okButton.X = gap;
			// Both buttons sit 25 px above the bottom edge.
			okButton.Y = DialogHeight - okButton.Height - 25;
			cancelButton.X = okButton.X + okButton.Width + gap;
			cancelButton.Y = okButton.Y;
			addChild(okButton);
			addChild(cancelButton);

			okButton.OnClick = ClickedOK;
			cancelButton.OnClick = ClickedCancel;
		}

		public void Show(ActiveCampaignData acd, LootDef lootDef, Action<bool> callbackFunction)
		{
			this.callbackFunction = callbackFunction;

			// The amount is computed when the dialog opens, not when Disenchant is clicked.
			int materials = acd.UserData.CraftingHandler.GetDisenchantCommonMaterialsReturned(lootDef);
			// Both placeholders are replaced in the text define; prefixing string.Empty turns the
			// count into a string.
			descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("disenchant_dialog_desc").Replace("$(name)", lootDef.Name).Replace("$(amount)", string.Empty + materials), "Grobold20", "center");

			ShowDialog();
		}

		private void ClickedOK()
		{
			// The dialog is hidden before the callback runs.
			Hide();
			if (callbackFunction != null)
			{
				callbackFunction(true);
			}
		}

		private void ClickedCancel()
		{
			Hide();
			if (callbackFunction != null)
			{
				callbackFunction(false);
			}
		}

		/// <summary>
		/// Back counts as Cancel, so the callback gets false.
		/// </summary>
		public override void BackPressed()
		{
			ClickedCancel();
		}
	}
}
