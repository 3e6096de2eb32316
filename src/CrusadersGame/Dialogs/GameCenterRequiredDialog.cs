/*
 * Builds a modal dialog saying Game Center sign-in is required, with a title, description, OK
 * button and close button on a nine-sliced background. The constructor attaches the children and
 * button handlers once. Show sets the description, runs Layout to size and place everything, then
 * displays the dialog.
 */
using System;
using Engine.Display;
using Engine.Core;
using Engine.Dialogs;

namespace CrusadersGame.Dialogs
{
	public class GameCenterRequiredDialog : Dialog
	{

		private CrusadersGame.GameScreen.CrusadersGameController controller;

		protected Drawable background = new Drawable("UIPhone_TitledBackground");
		protected Drawable titleText = new Drawable();
		protected Drawable descText = new Drawable();
		protected DrawableButton allowButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
		protected DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);

		private String descTextKey;

		public GameCenterRequiredDialog (Drawable parentClip) : base (parentClip)
		{

			background.NineRect = Engine.Display.Drawable.DefaultNineRect;
			addChild(background);
			addChild(titleText);
			addChild(descText);
			addChild(allowButton);
			addChild(closeButton);
			allowButton.OnClick = ClickedAllow;
			closeButton.OnClick = ClickedClose;

			allowButton.MatchTextSize = false;

			allowButton.SetButtonText("Ok", "Grobold20", "left");
			allowButton.SetWidth(120);
			allowButton.SetHeight(80);

		}

		public void Show (System.Action<bool> callback)
		{
			descTextKey = "To ensure that your data is not lost this game requires that you sign in to iOS Game Center!";
			// Layout runs first so the dialog size and child positions reflect the new description
			// before it appears.
			Layout();
			ShowDialog(null);
		}

		void ClickedAllow ()
		{

		}

		void ClickedClose ()
		{

		}

		void Close ()
		{
			Hide();
		}

		public override void Hide (bool instant = false)
		{
			// The tutorial is resumed only when a controller is present and its tutorial is
			// active, then the base hide proceeds.
			if (controller != null && controller.TutorialActive)
			{
				controller.TutorialController.ResumeAfterDialog();
			}
			base.Hide(instant);
		}

		void Layout ()
		{
			string titleFont = "Grobold36";
			string descFont = "Grobold20";
			// Screens under 600 pixels tall use smaller fonts, which shrinks the measured text and
			// therefore the dialog height.
			if (Engine.Core.GameSettings.ScreenHeight < 600)
			{
				titleFont = "Grobold26";
				descFont = "Grobold18";
			}
            

			int dialogWidth = 550;
			titleText.SetTint(255, 232, 66);
			titleText.SetText("Game Center Login Required", titleFont, "left");

			descText.TextAreaWidth = dialogWidth - 50;
			descText.TextAreaHeight = 1000;
			descText.SetText(descTextKey, descFont, "center");


			// For example, a title 40 high, a description 100 high and a close button 60 high give
			// 40 + 100 + 60 + 120 = 320.
			int dialogHeight = (int)(titleText.TextHeight + descText.TextHeight + closeButton.Height + 120);




            

			UnityEngine.Vector2 dim = titleText.GetSprite().TextDimensions;
			titleText.X = (dialogWidth - dim.x) / 2;
			titleText.Y = 20;

			var bounds = closeButton.getBounds();
			// Offsetting by the bounds keeps the button 20 units inside the top-right corner
			// wherever its sprite origin lies.
			closeButton.X = dialogWidth - bounds.xMax - 20;
			closeButton.Y = -bounds.yMin + 20;

			allowButton.MatchToSpriteWithChildren();
			UnityEngine.Rect allowbounds = allowButton.getBounds();
            
			// Subtracting xMin centres the visible bounds rather than the origin: width 120 and
			// xMin -60 give (550 - 120) / 2 + 60 = 275.
			allowButton.X = (dialogWidth - allowbounds.width) / 2 - allowbounds.xMin;
			allowButton.Y = dialogHeight - allowbounds.yMax - 10;

			descText.X = 25;
			descText.Y = 385 - 300;

			DialogWidth = dialogWidth;
			DialogHeight = dialogHeight;
			background.Width = dialogWidth;
			background.Height = dialogHeight;



		}
	}
}
