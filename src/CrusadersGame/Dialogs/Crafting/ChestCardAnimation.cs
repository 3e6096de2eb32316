using System;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.Dialogs.Crafting
{
	/// <summary>
	/// Base of the crafting dialog's card animations: holds the card being moved, one tween,
	/// and the card's position and scale saved at the start of a step. OnFinished is called once
	/// the last step is Done.
	/// </summary>
	public class ChestCardAnimation
	{
		public Action OnFinished;

		protected ChestCard card;
		protected SimpleTween tween = new SimpleTween();

		protected float savedX;
		protected float savedY;
		protected float savedScaleX = 1;
		protected float savedScaleY = 1;

		private float targetX;
		private float targetY;
		private float targetScaleX;
		private float targetScaleY;

		protected void SetCard(ChestCard card)
		{
			tween.Stop();
			this.card = card;
			SaveCardPos();
		}

		protected void SaveCardPos()
		{
			savedX = card.X;
			savedY = card.Y;
			savedScaleX = card.ScaleX;
			savedScaleY = card.ScaleY;
		}

		/// <summary>
		/// Moves the card under another parent without moving it on screen.
		/// </summary>
		protected void MoveCardToNewParent(Drawable newParent)
		{
			VectorD global = new VectorD(card.X, card.Y);
			if (card.Parent != null)
			{
				card.Parent.ForceUnityMatrixUpdate();
				global = card.Parent.LocalToGlobal(global);
			}

			newParent.addChild(card);
			newParent.ForceUnityMatrixUpdate();
			VectorD local = newParent.GlobalToLocal(global);
			card.X = (float)local.x;
			card.Y = (float)local.y;
			SaveCardPos();
		}

		/// <summary>
		/// Tweens the card from where it is now to the given position and scale; a null x keeps
		/// the card's x.
		/// </summary>
		protected void TweenToPosition(float? x, float y, float scaleX, float scaleY, SimpleTween.TweenFunction tweenFunction, float time, Action onFinish)
		{
			SaveCardPos();
			targetX = x ?? card.X;
			targetY = y;
			targetScaleX = scaleX;
			targetScaleY = scaleY;

			tween.Init(MoveStep, tweenFunction, 0f, 1f, time);
			tween.OnFinish = () => onFinish();
		}

		private void MoveStep(float t)
		{
			card.X = savedX + (targetX - savedX) * t;
			card.Y = savedY + (targetY - savedY) * t;
			card.ScaleX = savedScaleX + (targetScaleX - savedScaleX) * t;
			card.ScaleY = savedScaleY + (targetScaleY - savedScaleY) * t;
		}

		protected void Done()
		{
			if (OnFinished != null)
			{
				OnFinished();
			}
		}
	}
}
