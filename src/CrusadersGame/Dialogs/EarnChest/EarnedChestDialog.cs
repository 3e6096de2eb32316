/*
 * Show stores the placed chest and the callback, sets the chest's graphic and the name, then opens
 * the dialog. OK and Back only call Hide; all cleanup waits for FinishHide. That way every way of
 * closing removes the chest and runs onDismiss, and a second FinishHide finds both already
 * cleared.
 */
using System;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.EarnChest
{
	/// <summary>
	/// Tells the player which chest the area dropped. The chest itself is the EarnedChest that
	/// the area placed on the UI layer; closing the dialog takes it off and calls onDismiss.
	/// </summary>
	public class EarnedChestDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private Drawable chestNameText = new Drawable();
		private DrawableButton okButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		private EarnedChest chest;
		private Action onDismiss;

		public EarnedChestDialog(Drawable parentClip) : base(parentClip)
		{
			name = "EarnedChestDialog";
			DialogWidth = 440;
			DialogHeight = 220;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("earned_chest_dialog_title"), "Grobold26", "center");
			titleText.Y = 25;
			addChild(titleText);

			chestNameText.TextAreaWidth = DialogWidth - 40;
			chestNameText.X = 20;
			chestNameText.Y = 80;
			addChild(chestNameText);

			okButton.MatchTextSize = false;
			okButton.SetWidth(140);
			okButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ok_button"), "Grobold20", "left", 1f);
			okButton.X = (DialogWidth - okButton.Width) / 2;
			okButton.Y = DialogHeight - okButton.Height - 25;
			okButton.OnClick = ClickedOK;
			addChild(okButton);
		}

		public void Show(EarnedChest dialogChest, ChestTypeDef type, Action onDismiss)
		{
			this.chest = dialogChest;
			this.onDismiss = onDismiss;
			// The graphic is set on the chest passed in, which sits outside this dialog.
			dialogChest.SetChestGraphic(type.GraphicID);
			chestNameText.SetText(type.Name, "Grobold20", "center");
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

		public override void FinishHide()
		{
			base.FinishHide();
			// The field is cleared after removal, so a later FinishHide does not remove the chest
			// again.
			if (chest != null)
			{
				chest.RemoveFromParent();
				chest = null;
			}

			// The field is cleared before the call, so the callback runs at most once, and a Show
			// made inside the callback keeps its own new onDismiss.
			Action dismissed = onDismiss;
			onDismiss = null;
			if (dismissed != null)
			{
				dismissed();
			}
		}
	}
}
