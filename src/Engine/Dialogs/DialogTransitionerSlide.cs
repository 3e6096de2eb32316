using System;
using Engine.Core;
using Engine.Utilities;

namespace Engine.Dialogs
{
	/// <summary>
	/// The default transition: the dialog is centred on the screen, slides down into place from
	/// above the top edge and slides back up to leave. Its size is DialogWidth and DialogHeight,
	/// or what it holds where those are not set.
	/// </summary>
	public class DialogTransitionerSlide : DialogTransitioner
	{
		public DialogTransitionerSlide(Dialog dialog) : base(dialog)
		{
		}

		public override void TransitionIn(Action onDone = null)
		{
			float width = dialog.DialogWidth > 0 ? dialog.DialogWidth : dialog.Width;
			float height = dialog.DialogHeight > 0 ? dialog.DialogHeight : dialog.Height;

			dialog.X = (int)((GameSettings.ScreenWidth - width) / 2);
			float endY = (int)((GameSettings.ScreenHeight - height) / 2);
			dialog.Y = -height;

			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseOut, -height, endY, onDone);
		}

		public override void TransitionOut(Action onDone = null)
		{
			float height = dialog.DialogHeight > 0 ? dialog.DialogHeight : dialog.Height;

			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseIn, dialog.Y, -height, onDone);
		}
	}
}
