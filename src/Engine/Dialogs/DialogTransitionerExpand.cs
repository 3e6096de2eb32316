using System;
using Engine.Utilities;

namespace Engine.Dialogs
{
	/// <summary>
	/// Grows the dialog from nothing at a start point (where the player clicked, say) to full
	/// size at its place, and shrinks it away again: back to the start point, or where it stands
	/// when shrinkToStart is false. SetValues must be called before the dialog is shown.
	/// </summary>
	public class DialogTransitionerExpand : DialogTransitioner
	{
		private float startX;
		private float startY;
		private float endX;
		private float endY;
		private bool shrinkToStart = true;

		public DialogTransitionerExpand(Dialog dialog) : base(dialog)
		{
		}

		public void SetValues(float startX, float startY, float endX, float endY, bool shrinkToStart = true)
		{
			this.startX = startX;
			this.startY = startY;
			this.endX = endX;
			this.endY = endY;
			this.shrinkToStart = shrinkToStart;
		}

		public override void TransitionIn(Action onDone = null)
		{
			SetExpansion(0);
			Run(SetExpansion, SimpleTween.TweenType.QuadEaseOut, 0, 1, onDone);
		}

		public override void TransitionOut(Action onDone = null)
		{
			if (!shrinkToStart)
			{
				// Shrinks about where the dialog now stands.
				startX = endX = dialog.X;
				startY = endY = dialog.Y;
			}
			Run(SetExpansion, SimpleTween.TweenType.QuadEaseIn, 1, 0, onDone);
		}

		/// <summary>
		/// 0 is nothing at the start point, 1 full size at the end point.
		/// </summary>
		private void SetExpansion(float amount)
		{
			dialog.ScaleX = amount;
			dialog.ScaleY = amount;
			dialog.X = startX + (endX - startX) * amount;
			dialog.Y = startY + (endY - startY) * amount;
		}
	}
}
