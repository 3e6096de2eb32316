using System;
using Engine.Core;
using Engine.Utilities;

namespace Engine.Dialogs
{
	/// <summary>
	/// The default transition: the dialog is centred on the screen by its DialogWidth and
	/// DialogHeight, slides down into place from above the top edge and slides back up to leave.
	/// </summary>
	public class DialogTransitionerSlide : DialogTransitioner
	{
		public DialogTransitionerSlide(Dialog dialog) : base(dialog)
		{
		}

		public override void TransitionIn(Action onDone = null)
		{
			dialog.X = (GameSettings.ScreenWidth - dialog.DialogWidth) / 2;
			float endY = (GameSettings.ScreenHeight - dialog.DialogHeight) / 2;
			dialog.Y = -dialog.DialogHeight;

			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseOut, -dialog.DialogHeight, endY, onDone);
		}

		public override void TransitionOut(Action onDone = null)
		{
			Run((v) => { dialog.Y = v; }, SimpleTween.TweenType.QuadEaseIn, dialog.Y, -dialog.DialogHeight, onDone);
		}
	}
}
