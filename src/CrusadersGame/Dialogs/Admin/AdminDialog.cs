/*
 * Builds a fixed 400 by 260 panel with a title, two green buttons and a close button, all laid out
 * once in the constructor. Each cheat button sends its server request with CheatAnswered as the
 * callback. The reply's actions therefore reach UserData through the same ReadActions path as
 * other server replies. The dialog stays open after a request, so the buttons can be pressed
 * again; it closes through the close button or a click on the background.
 */
using System.Collections.Generic;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs.Admin
{
	/// <summary>
	/// Test accounts' cheat box: asks the server to give chests or idols, and applies the answer's
	/// actions to the user like any other server reply.
	/// </summary>
	public class AdminDialog : Dialog
	{
		private Drawable background = new Drawable("UIPhone_TitledBackground");
		private Drawable titleText = new Drawable();
		private DrawableButton addChestsButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton addIdolsButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		public AdminDialog(Drawable parentClip) : base(parentClip)
		{
			name = "AdminDialog";
			DialogWidth = 400;
			DialogHeight = 260;

			background.NineRect = Drawable.DefaultNineRect;
			background.Width = DialogWidth;
			background.Height = DialogHeight;
			addChild(background);

			titleText.SetTint(255, 232, 66);
			titleText.TextAreaWidth = DialogWidth;
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("admin_dialog_title"), "Grobold36", "center");
			titleText.Y = 20;
			addChild(titleText);

			addChestsButton.MatchTextSize = false;
			addChestsButton.SetWidth(240);
			addChestsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("admin_dialog_add_chests_button"), "Grobold20", "left", 1f);
			// Centres the button horizontally in the dialog: with a width of 240 it lands at x
			// (400 - 240) / 2 = 160.
			addChestsButton.X = (DialogWidth - addChestsButton.Width) / 2;
			addChestsButton.Y = 90;
			addChestsButton.OnClick = ClickedAddChests;
			addChild(addChestsButton);

			addIdolsButton.MatchTextSize = false;
			addIdolsButton.SetWidth(240);
			addIdolsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("admin_dialog_add_idols_button"), "Grobold20", "left", 1f);
			addIdolsButton.X = addChestsButton.X;
			// Stacks the idols button 20 below the chests button and reuses its x, so the two line
			// up whatever the button art's height.
			addIdolsButton.Y = addChestsButton.Y + addChestsButton.Height + 20;
			addIdolsButton.OnClick = ClickedAddIdols;
			addChild(addIdolsButton);

			// Pins the close button 10 in from the top-right corner, whatever its own width.
			closeButton.X = DialogWidth - closeButton.Width - 10;
			closeButton.Y = 10;
			closeButton.OnClick = ClickedClose;
			addChild(closeButton);

			// A click outside the panel closes it too, as well as the close button.
			ClickBackgroundToClose = true;
		}

		public void Show()
		{
			ShowDialog();
		}

		private void ClickedAddChests()
		{
			ServerRequests.Instance.AdminAddChests(CheatAnswered);
		}

		private void ClickedAddIdols()
		{
			ServerRequests.Instance.AdminAddIdols(CheatAnswered);
		}

		/// <summary>
		/// Both cheat buttons share this callback; it applies the reply but does not close or
		/// refresh the dialog.
		/// </summary>
		private void CheatAnswered(Dictionary<string, object> details)
		{
			UserData.Instance.ReadActions(details);
		}

		private void ClickedClose()
		{
			Hide();
		}
	}
}
