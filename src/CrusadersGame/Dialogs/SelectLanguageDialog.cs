/*
 * Builds a dialog with one button per entry of LanguageDefines, stacked down its middle under a
 * title, and switches the game's language when one is picked. The dialog's height grows with each
 * button added. A click hides the dialog. If the picked language differs from
 * GameSettings.LanguageID, it stores the new ID, forces a save and reloads the game from the
 * save's callback.
 */
using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// One button per language of the definitions. Picking another language than the current one sets
	/// GameSettings.LanguageID and reloads the game, so the definitions and texts come again in
	/// that language.
	/// </summary>
	public class SelectLanguageDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		private List<DrawableButton> languageButtons = new List<DrawableButton>();

		public SelectLanguageDialog(Drawable parentClip) : base(parentClip)
		{
			name = "SelectLanguageDialog";
			DialogWidth = 360;

			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("language_dialog_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			// Buttons start below the title, and each one moves y down by its height plus a
			// 10-pixel gap.
			float y = 80;
			foreach (LanguageDef language in CrusadersGameDataSet.Instance.LanguageDefines)
			{
				DrawableButton button = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
				button.MatchTextSize = false;
				button.SetWidth(220);
				button.SetButtonText(language.Name, "Grobold20", "left", 1f);
				button.X = (DialogWidth - button.Width) / 2;
				button.Y = y;
				// Each button's click handler captures its own language through this local.
				LanguageDef chosen = language;
				button.OnClick = () => LanguageClicked(chosen);
				addChild(button);
				languageButtons.Add(button);
				y += button.Height + 10;
			}

			// With two buttons 50 high, y ends at 80 + 60 + 60 = 200, so the dialog is 220 high.
			DialogHeight = (int)y + 20;
			background.Width = DialogWidth;
			background.Height = DialogHeight;

			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			ClickBackgroundToClose = true;
		}

		public void Show()
		{
			ShowDialog();
		}

		private void LanguageClicked(LanguageDef language)
		{
			// Hidden first, so picking the current language only closes the dialog.
			Hide();
			if (GameSettings.LanguageID == language.ID)
			{
				return;
			}

			GameSettings.LanguageID = language.ID;
			// The reload runs from the save's callback, after the new LanguageID has been saved.
			UserData.Instance.ForceSave((saved) => UserData.Instance.GameRef.ClearAndReload());
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
