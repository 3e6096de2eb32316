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
	/// Provides information about a permission being asked of the user
	/// </summary>
	public class PermissionsDialog : Dialog
	{
		/// <summary>
		/// Possible buttons used for closing this dialog
		/// </summary>
		public enum PermissionsDialogResult
		{
			Allow,
			Close
		}

		/// <summary>
		/// Controller this dialog is associated with
		/// </summary>
		private CrusadersGameController controller = null;

		/// <summary>
		/// Callback for close of dialog
		/// </summary>
		private Action<PermissionsDialogResult> callback;

		/// <summary>
		/// Text key for the text that should be used as information for this dialog
		/// </summary>
		private string descTextKey;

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
		/// Special note to the user about settings - same for each use of this dialog
		/// </summary>
		protected Drawable noteText = new Drawable();

		/// <summary>
		/// A screenshot of the settings where the user needs to go to enable ad tracking
		/// </summary>
		protected Drawable screenshot = new Drawable("PermissionsScreenshot");

		/// <summary>
		/// Button to gave permission for this feature
		/// </summary>
		protected DrawableButton allowButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

		/// <summary>
		/// Button to leave this window
		/// </summary>
		protected DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="parentClip"></param>
		public PermissionsDialog(Drawable parentClip) : base(parentClip)
		{
			background.NineRect = Drawable.DefaultNineRect;
			addChild(background);
			addChild(titleText);
			addChild(descText);
			addChild(noteText);
			addChild(screenshot);
			addChild(allowButton);
			addChild(closeButton);
			allowButton.OnClick = ClickedAllow;
			closeButton.OnClick = ClickedClose;

			allowButton.MatchTextSize = false;
			allowButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_allow"), "Grobold20");
			allowButton.SetWidth(120);
			allowButton.SetHeight(80);
		}

		/// <summary>
		/// Display the dialog
		/// </summary>
		/// <param name="controller"></param>
		/// <param name="descTextKey"></param>
		/// <param name="callback"></param>
		public void Show(CrusadersGameController controller, string descTextKey, Action<PermissionsDialogResult> callback)
		{
			// The controller, text key and callback are replaced on every Show, so one instance
			// can be reused for different permissions.
			this.controller = controller;
			this.descTextKey = descTextKey;
			this.callback = callback;

			// The tutorial is paused only while it is active. Hide resumes it under the same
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
			Close(PermissionsDialogResult.Allow);
		}

		/// <summary>
		/// Responds to the close button being clicked
		/// </summary>
		private void ClickedClose()
		{
			Close(PermissionsDialogResult.Close);
		}

		/// <summary>
		/// Responds to the dialog being closed
		/// </summary>
		/// <param name="result"></param>
		private void Close(PermissionsDialogResult result)
		{
			// The callback runs before Hide, so it sees the dialog still shown. It may open a
			// follow-up dialog before this one starts hiding.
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
			// Every path out of the dialog goes through Hide, including external calls. This keeps
			// each pause matched by a resume.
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
			string noteSize = "Verdana18";

			int buffer = 150;

			screenshot.ScaleX = 1;
			screenshot.ScaleY = 1;

			// Screens under 600 tall get smaller fonts, a 50-unit side buffer instead of 150, and
			// a screenshot scaled to 70%.
			if (GameSettings.ScreenHeight < 600)
			{
				titleSize = "Grobold26";
				descSize = "Grobold18";
				noteSize = "Verdana16";

				buffer = 50;

				screenshot.ScaleX = .7f;
				screenshot.ScaleY = .7f;
			}

			// The dialog width is the screen width minus the buffer. On a 1024-wide screen that is
			// 874, or 974 on a short screen.
			int w = GameSettings.ScreenWidth - buffer;

			titleText.SetTint(255, 232, 66);
			titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_title"), titleSize);

			descText.TextAreaWidth = w - 50;
			// The large height lets descriptions of any length wrap fully. The measured TextHeight
			// then drives the dialog height.
			descText.TextAreaHeight = 1000;
			descText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey(descTextKey), descSize, "center");

			noteText.TextAreaWidth = w - 150;
			noteText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_settings_note"), noteSize);

			// The height sums every stacked part plus 120 units of spacing. It must be computed
			// after all SetText calls so TextHeight is current.
			int h = (int)(titleText.TextHeight + descText.TextHeight + screenshot.Height + noteText.TextHeight + closeButton.Height + 120);

			Vector2 textDims = titleText.GetSprite().TextDimensions;
			titleText.X = (w - textDims.x) / 2;
			titleText.Y = 20;

			noteText.X = 50;
			// The note sits 15 units above the bottom edge, and the allow button is placed
			// relative to it. The note must therefore be positioned first.
			noteText.Y = h - 15 - noteText.TextHeight;

			Rect closeBounds = closeButton.getBounds(false);
			closeButton.X = w - closeBounds.xMax - 20;
			closeButton.Y = -closeBounds.yMin + 20;

			allowButton.MatchToSpriteWithChildren();
			Rect allowBounds = allowButton.getBounds(false);
			// Subtracting xMin corrects for a sprite origin that is not at its left edge, so the
			// button's visible bounds are centered.
			allowButton.X = ((w - allowBounds.width) / 2) - allowBounds.xMin;
			allowButton.Y = noteText.Y - allowBounds.yMax - 10;

			descText.X = 25;
			descText.Y = 75;

			screenshot.MatchToSpriteWithChildren();
			Rect screenBounds = screenshot.getBounds(false);
			// The bounds are unscaled, so they are scaled here to match the 0.7 or 1 scale used
			// when positioning.
			screenBounds = Utils.ScaleRect(screenBounds, screenshot.ScaleX, screenshot.ScaleY);
			screenshot.X = (w - screenBounds.width) / 2 - screenBounds.xMin;
			// The screenshot's top edge goes 20 units below the description text, again correcting
			// for the sprite's origin offset.
			screenshot.Y = descText.Y + descText.TextHeight + 20 - screenBounds.yMin;

			DialogWidth = w;
			DialogHeight = h;

			background.Width = w;
			background.Height = h;
		}
	}
}
