using System;
using Engine.Core;
using Engine.Utilities;

namespace Engine.Dialogs
{
	/// <summary>
	/// The default transition: the dialog is centred on the screen by its DialogWidth and
	/// DialogHeight (or its own size), slides down into place from above the top edge and slides back up to leave.
	/// </summary>
	public class DialogTransitionerSlide : DialogTransitioner
	{
		public DialogTransitionerSlide(Dialog dialog) : base(dialog)
		{
		}

		public override void TransitionIn(Action onDone = null)
		{
			// A dialog that sets no DialogWidth/DialogHeight is centred by its own size.
			float width = dialog.DialogWidth > 0 ? dialog.DialogWidth : dialog.Width;
			float height = dialog.DialogHeight > 0 ? dialog.DialogHeight : dialog.Height;
			dialog.X = (GameSettings.ScreenWidth - width) / 2;
			float endY = (GameSettings.ScreenHeight - height) / 2;
			dialog.Y = -height;

			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseOut, -height, endY, onDone);
		}

		public override void TransitionOut(Action onDone = null)
		{
			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseIn, dialog.Y, -(dialog.DialogHeight > 0 ? dialog.DialogHeight : dialog.Height), onDone);
		}
	}
}
