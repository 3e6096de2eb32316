/*
 * A dialog showing a message next to an animated loading circle. It sits under a blocker that may
 * be made fully transparent. With a nonzero delay, Show hides the content and schedules
 * ShowAfterDelay, which then creates the blocker and brings the content back. initialTransparent
 * puts a transparent blocker in place during the delay; alwaysTransparent keeps the blocker
 * transparent once content is visible.
 */
using UnityEngine;
using Engine.Display;
using Engine.Utilities;

namespace Engine.Dialogs
{
	public class LoadingTextBox : Dialog
	{
		Drawable background = new Drawable("GameList_PopUpBg");
		Drawable text = new Drawable();
		Drawable loadingCircle = new Drawable("LoadingCircle");
		bool initialTransparent = false;
		bool alwaysTransparent = false;
		int boxWidth = 270;
		int boxHeight = 90;

		public LoadingTextBox(Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			DialogWidth = boxWidth;
			DialogHeight = boxHeight;
			name = "LoadingBox";
			background.NineRect = new Rect(.3f, .3f, .7f, .7f);
			background.Width = boxWidth;
			background.Height = boxHeight;
			addChild (background);
			addChild(text);
			addChild (loadingCircle);
		}

		public void ShowAfterDelay()
		{
			// If the box has no parent by the time the timer fires, nothing is shown.
			if(Parent == null) { return; }
			// A fresh blocker replaces whatever was set during the delay. UpdateBlockers makes
			// DialogManager pick up the change.
			BlockerInfo = new DialogBlockerInfo();
			if(alwaysTransparent)
			{
				BlockerInfo.BlockerColor = new Color(0, 0, 0, 0);
			}
			DialogManager.Instance.UpdateBlockers();
			background.Alpha = 1;
			addChild(text);
			addChild (loadingCircle);
		}

		public void Show(string message, float delay = 0, bool initialTransparent = false, bool alwaysTransparent = false)
		{
			this.initialTransparent = initialTransparent;
			this.alwaysTransparent = alwaysTransparent;

			if(delay != 0)
			{
				background.Alpha = 0;
				removeChild(text);
				removeChild (loadingCircle);
				// During the delay there is no blocker, unless initialTransparent asks for a
				// transparent one.
				BlockerInfo = null;
				SimpleTimer delayTimer = new SimpleTimer(delay, ShowAfterDelay);
				if(initialTransparent)
				{
					BlockerInfo = new DialogBlockerInfo();
					BlockerInfo.BlockerColor = new Color(0, 0, 0, 0);
				}
			}
			else
			{
				background.Alpha = 1;
				addChild(text);
				addChild (loadingCircle);
				// A blocker is created only when the box is not already active, so calling Show
				// again on an open box keeps its current blocker.
				if(Active == false)
				{
					BlockerInfo = new DialogBlockerInfo();
					if(alwaysTransparent)
					{
						BlockerInfo.BlockerColor = new Color(0, 0, 0, 0);
					}
				}
			}
			Active = true;
			parentClip.addChild (this);
			
			// The circle is offset by its own width, and the text is centred in the remaining
			// width. A 40-wide circle and 100-wide text give text X = 40 + (270 - 40 - 100) / 2 =
			// 105.
			float loadingOffsetX = loadingCircle.Width;
			loadingCircle.Y = boxHeight/2;
			loadingCircle.X = loadingOffsetX;
			loadingCircle.gotoAndPlay(0);
			
			text.SetText(message, "Grobold14");
			text.X = loadingOffsetX + (boxWidth - loadingOffsetX -text.TextWidth)/2f;
			text.Y = (boxHeight - text.TextHeight)/2;
			dt.TransitionIn();
		}
	}
}
