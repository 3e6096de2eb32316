/*
 * A full-screen dialog showing an exception's text over an 80% opaque black blocker. Clicking the
 * background closes it.
 */
using System;
using Engine.Core;
using Engine.Display;
using UnityEngine;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace Engine.Dialogs
{
	public class ExceptionLogDialog : Dialog
	{
		Drawable background;
		Drawable backgroundBounds;
		Drawable text = new Drawable();
	
		public ExceptionLogDialog (Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			DialogWidth = GameSettings.ScreenWidth;
			DialogHeight = GameSettings.ScreenHeight;

			BlockerInfo.BlockerColor = new Color(0f, 0f, 0f, .8f);

			// The text area covers 90% of the screen each way. Show offsets it by 5%, which leaves
			// equal 5% margins on every side.
			text.TextAreaWidth = DialogWidth*.9f;
			text.TextAreaHeight = DialogHeight*.9f;

			name = "Exception Log";
			addChild(text);
			ClickBackgroundToClose = true;
		}

		public void Show(string exception)
		{
			Active = true;
			parentClip.addChild(this);
			text.SetText(exception, "Verdana14");
			text.X = DialogWidth*.05f;
			text.Y = DialogHeight*.05f;
			ShowDialog();
		}
	}
}
