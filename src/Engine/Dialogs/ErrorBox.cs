/*
 * A small icon in the bottom-right corner signalling an error. Show stores the message, places the
 * icon, fades the icon's background in over half a second and starts a timer that calls FadeOut
 * after showTime seconds. FadeOut fades it back out and then calls FinishHide. Clicking the icon
 * opens a message box with the stored message.
 */
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Dialogs
{
	public class ErrorBox : Dialog
	{
		DrawableButton icon = new DrawableButton("FriendsList_CancelBtn", string.Empty);

		string message = string.Empty;
		public ErrorBox(Drawable parentClip) : base(parentClip)
		{
			PlayDialogSounds = false;
			addChild(icon);
			icon.OnClick = Clicked;
		}

		public void Clicked()
		{
			DialogManager.Instance.ShowMessageBox(message, "Aww", "Shucks");
		}
	

		public void Show(string message, float showTime = 1)
		{
			// Makes the blocker invisible so the screen isn't dimmed. This needs BlockerInfo to be
			// non-null.
			BlockerInfo.BlockerColor = Color.clear;
			this.message = message;
			Active = true;
			parentClip.addChild (this);

			// Keeps a margin of a quarter of the icon's size from the right and bottom edges.
			X = GameSettings.ScreenWidth - icon.Width*1.25f;
			Y = GameSettings.ScreenHeight - icon.Height*1.25f;
			SimpleTimer timer = new SimpleTimer(showTime, FadeOut, false);
			SimpleTween fadeIn = new SimpleTween( (v) => {icon.background.Alpha = v;}, SimpleTween.TweenType.EaseLinear, 0, 1, .5f);

		}

		public void FadeOut()
		{
			SimpleTween fadeOut = new SimpleTween( (v) => {icon.background.Alpha = v;}, SimpleTween.TweenType.EaseLinear, 1, 0, .5f);
			fadeOut.OnFinish = FinishHide;
		}
	}
}
