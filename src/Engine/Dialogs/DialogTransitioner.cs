using System;
using Engine.Utilities;

namespace Engine.Dialogs
{
	/// <summary>
	/// Moves a dialog onto and off the screen. Each call replaces a transition still running; the
	/// done callback runs once the dialog has arrived.
	/// </summary>
	public abstract class DialogTransitioner
	{
		protected Dialog dialog;
		protected SimpleTween tween = new SimpleTween();

		/// <summary>
		/// Seconds a transition takes.
		/// </summary>
		protected const float TransitionTime = 0.25f;

		public DialogTransitioner(Dialog dialog)
		{
			this.dialog = dialog;
		}

		public abstract void TransitionIn(Action onDone = null);

		public abstract void TransitionOut(Action onDone = null);

		protected void Run(SimpleTweenUpdate onUpdate, SimpleTween.TweenType tweenType, float start, float end, Action onDone)
		{
			tween.Init(onUpdate, SimpleTween.GetTweenFunction(tweenType), start, end, TransitionTime);
			tween.OnFinish = () =>
			{
				if (onDone != null)
				{
					onDone();
				}
			};
		}
	}
}
