using System;
using UnityEngine;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using Engine.Core;

namespace CrusadersGame.Dialogs
{
	/// <summary>
	/// Provides risks information and buttons for choosing not to allow certain permissions
	/// </summary>
	public class PermissionsRisksDialog : Dialog
	{
		/// <summary>
		/// Controller this dialog is associated with
		/// </summary>
		private CrusadersGameController controller = null;

		/// <summary>
		/// Callback for close of dialog
		/// </summary>
		private Action<PermissionsDialog.PermissionsDialogResult> callback;

		/// <summary>
		/// Text key for the text that should be used as information for this dialog
		/// </summary>
		private string risksTextKey;

		#region graphics

		/// <summary>
		/// Background art
		/// </summary>
		protected Drawable background = new Drawable("UIPhone_TitledBackground");

		/// <summary>
		/// Title text for description
		/// </summary>
		protected Drawable titleText = new Drawable();

		/// <summary>
		/// Explanation text of the permission being asked for - dynamic based on the text used
		/// </summary>
		protected Drawable descText = new Drawable();

		/// <summary>
		/// Button to gave permission for this feature (positioned so someone would be warned about what they are doing when selecting this)
		/// </summary>
		protected DrawableButton allowButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		/// <summary>
		/// Button to leave this window
		/// </summary>
		protected DrawableButton closeButton = new DrawableButton("UIPhone_GenericRedButton", string.Empty);
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="parentClip"></param>
		public PermissionsRisksDialog(Drawable parentClip)
			: base(parentClip)
		{
			// The nine-slice rect lets the background stretch to any computed dialog size without
			// distorting its corners.
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			addChild(titleText);
			addChild(descText);
			addChild(allowButton);
			addChild(closeButton);
			allowButton.OnClick = ClickedAllow;
			closeButton.OnClick = ClickedClose;

			allowButton.MatchTextSize = false;
			// The allow and close buttons have fixed 200 by 100 sizes regardless of text length.
			// MatchTextSize is turned off for this.
			allowButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_allow"), "Grobold20");
			allowButton.SetWidth(200);
			allowButton.SetHeight(100);

			closeButton.MatchTextSize = false;
			closeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_understand"), "Grobold20");
			closeButton.SetWidth(200);
			closeButton.SetHeight(100);
		}

		/// <summary>
		/// Display the dialog
		/// </summary>
		/// <param name="controller"></param>
		/// <param name="risksTextKey"></param>
		/// <param name="callback"></param>
		public void Show(CrusadersGameController controller, string risksTextKey, Action<PermissionsDialog.PermissionsDialogResult> callback)
		{
			this.controller = controller;
			this.risksTextKey = risksTextKey;
			this.callback = callback;

			// Pausing here is paired with ResumeAfterDialog in Hide, under the same TutorialActive
			// check.
			if (controller != null && controller.TutorialActive)
			{
				controller.TutorialController.PauseForDialog();
			}

			Layout();

			ShowDialog();
		}

		/// <summary>
		/// Responds to the allow button being clicked
		/// </summary>
		private void ClickedAllow()
		{
			Close(PermissionsDialog.PermissionsDialogResult.Allow);
		}

		/// <summary>
		/// Responds to the close button being clicked
		/// </summary>
		private void ClickedClose()
		{
			Close(PermissionsDialog.PermissionsDialogResult.Close);
		}

		/// <summary>
		/// Responds to the dialog being closed
		/// </summary>
		/// <param name="result"></param>
		private void Close(PermissionsDialog.PermissionsDialogResult result)
		{
			// Both buttons report through the same callback type as PermissionsDialog. A caller
			// can handle either dialog with one handler.
			if (callback != null)
			{
				callback(result);
			}

			Hide();
		}

		/// <summary>
		/// Respond to hiding this dialog
		/// </summary>
		/// <param name="instant"></param>
		public override void Hide(bool instant = false)
		{
			if (controller != null && controller.TutorialActive)
			{
				controller.TutorialController.ResumeAfterDialog();
			}

			base.Hide(instant);
		}

		/// <summary>
		/// Layout the parts of the dialog box based on screen size
		/// </summary>
		private void Layout()
		{
			//to make sure all the text will fit on the smallest iOS device, we'll check that here and alter the text size accordingly
			string titleSize = "Grobold36";
			string descSize = "Grobold20";

			// This dialog is narrower than PermissionsDialog, with a 300-unit buffer against 150.
			// Short screens still drop to 50.
			int buffer = 300;

			if (GameSettings.ScreenHeight < 600)
			{
				titleSize = "Grobold26";
				descSize = "Grobold18";

				buffer = 50;
			}

			int w = GameSettings.ScreenWidth - buffer;

			titleText.SetTint(255, 232, 66);
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_warning"), titleSize);

			descText.TextAreaWidth = w - 50;
			descText.TextAreaHeight = 1000;
			descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey(risksTextKey), descSize, "center");

			// The height covers the title, the description and one button row, plus 80 units of
			// spacing. The buttons sit side by side, so only one button height is counted.
			int h = (int)(titleText.TextHeight + descText.TextHeight + closeButton.Height + 80);

			Vector2 textDims = titleText.GetSprite().TextDimensions;
			titleText.X = (w - textDims.x) / 2;
			titleText.Y = 20;

			descText.X = 25;
			descText.Y = 75;

			allowButton.MatchToSpriteWithChildren();
			Rect allowBounds = allowButton.getBounds(false);
			// The allow button ends 10 units left of the dialog's center line.
			allowButton.X = (w / 2f) - allowBounds.xMax - 10;
			allowButton.Y = descText.Y + descText.TextHeight - allowBounds.yMin + 20;

			closeButton.MatchToSpriteWithChildren();
			Rect closeBounds = closeButton.getBounds(false);
			// The close button starts 10 units right of center. It is offset using
			// allowBounds.xMin, which matches only while both buttons share a size and origin.
			closeButton.X = (w / 2f) - allowBounds.xMin + 10;
			// Both buttons are aligned 20 units below the description text.
			closeButton.Y = descText.Y + descText.TextHeight - closeBounds.yMin + 20;

			DialogWidth = w;
			DialogHeight = h;

			background.Width = w;
			background.Height = h;
		}
	}
}
