using System;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.Shop
{
	/// <summary>
	/// A chest of the selected shop item, dropped into the chest box (Go) and flashed away once
	/// bought (Flash), which then hands the chest to the caller's callback.
	/// </summary>
	public class DropChestAnimation : Drawable
	{
		public static readonly float DropHeight = 200;

		private UniformScaledGraphic chestGraphic = new UniformScaledGraphic(100, 100);
		private Drawable banner = new Drawable();
		private SimpleTween tween = new SimpleTween();
		private Action<DropChestAnimation> onFlashFinished;
		private float restY;

		public DropChestAnimation()
		{
			chestGraphic.X = -50;
			chestGraphic.Y = -50;
			addChild(chestGraphic);
		}

		public void SetChestGraphic(int graphicId)
		{
			chestGraphic.SetGraphicByID(graphicId);
			banner.RemoveFromParent();
		}

		public void SetBannerGraphic(int graphicId)
		{
			banner.LoadFromGraphicID(graphicId);
			addChild(banner);
		}

		/// <summary>
		/// Drops from above into the place it was given.
		/// </summary>
		public void Go()
		{
			restY = Y;
			Alpha = 1;
			tween.Init(DropStep, SimpleTween.QuadEaseIn, -DropHeight, 0, 0.3f);
			tween.OnFinish = null;
			DropStep(-DropHeight);
		}

		private void DropStep(float offset)
		{
			Y = restY + offset;
		}

		public void Flash(Action<DropChestAnimation> onFinished)
		{
			onFlashFinished = onFinished;
			tween.Init(FlashStep, SimpleTween.EaseLinear, 1, 0, 0.4f);
			tween.OnFinish = FlashFinished;
		}

		private void FlashStep(float alpha)
		{
			Alpha = alpha;
		}

		private void FlashFinished()
		{
			if (onFlashFinished != null)
			{
				onFlashFinished(this);
			}
		}
	}
}
