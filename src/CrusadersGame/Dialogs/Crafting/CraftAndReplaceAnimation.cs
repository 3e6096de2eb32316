/*
 * Plays a crafted card's reveal on an overlay layer and lands it on a target card or card slot,
 * chaining each phase through tween or timer callbacks. Either Go overload records one target and
 * clears the other, then Init starts a pop, FinishedCardPop a spin, FinishedSpinCard a move to the
 * target, and FinishedCardMoveToOriginal a drop. Partway through the spin OnSwapCard fires once,
 * and partway through the drop DropHit hides the target and shakes the dialog. CardDropped shows
 * the target again, removes the animated card and calls Done.
 */
using System;
using CrusadersGame.GameScreen.Loot;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;

namespace CrusadersGame.Dialogs.Crafting
{
	public class CraftAndReplaceAnimation : ChestCardAnimation
	{
		ChestCard cardTarget;
		CardSlot slotTarget;
		Drawable animateLayer;
		Dialog toShake;
		
		/// <summary>
		/// Raised at most once per run, when the spin value first passes 2.6.
		/// </summary>
		public Action OnSwapCard;
		
		/// <summary>
		/// Fraction of the drop spent shrinking before the pulse; the hit timer uses the same
		/// fraction so it fires at the switch.
		/// </summary>
		static readonly float DropChangePoint = 0.4f;
		SimpleTimer dropHitTimer = new SimpleTimer();
		SimpleTween shakeTween = new SimpleTween();
		
		bool firedSwapEvent;
		float shakeStartX;
		
		public CraftAndReplaceAnimation () {}
		
		public void Go(ChestCard card, ChestCard target, Drawable animateLayer, Dialog toShake)
		{
			cardTarget = target;
			slotTarget = null;
			
			Init(card, animateLayer, toShake);
		}
		
		public void Go(ChestCard card, CardSlot target, Drawable animateLayer, Dialog toShake)
		{
			cardTarget = null;
			slotTarget = target;
			
			Init(card, animateLayer, toShake);
		}
		
		void Init(ChestCard card, Drawable animateLayer, Dialog toShake)
		{
			SetCard(card);
			
			firedSwapEvent = false;
			
			this.animateLayer = animateLayer;
			this.toShake = toShake;
			// Lifts the card onto the shared layer so it can move over both source and target.
			MoveCardToNewParent(animateLayer);
			
			// Animation steps
			TweenToPosition(
				null, card.Y - 20, 
				card.ScaleX * 1.2f, card.ScaleY * 1.2f, 
				SimpleTween.QuadEaseOut, 
				0.2f,
				FinishedCardPop
			);
		}
		
		void FinishedCardPop()
		{
			SaveCardPos();
			
			// Tween value runs from 0 to 4 over 1.1s, which is four full cosine turns of ScaleX.
			tween.Init(SpinCraftedCard, SimpleTween.EaseLinear, 0.0f, 4.0f, 1.1f);
			tween.OnFinish = FinishedSpinCard;
			
			card.Flash(0.4f, UnityEngine.Color.white);
		}
		
		void SpinCraftedCard(float val)
		{
			if (val > 2.6f && !firedSwapEvent)
			{
				firedSwapEvent = true;
				
				if (OnSwapCard != null)
					OnSwapCard();
			}
			
			// Negative ScaleX mirrors the card. At val 2.6, cos(5.2π) is about -0.81.
			card.ScaleX = (float)(Math.Cos(val * 2 * Math.PI)) * savedScaleX;
		}
		
		void FinishedSpinCard()
		{
			// Transforms are refreshed before the global-to-local conversions below so they use
			// current positions.
			animateLayer.ForceUnityMatrixUpdate();
			
			VectorD dest = new VectorD();
			float destScale = 1;
			
			if (cardTarget != null)
			{
				cardTarget.ForceUnityMatrixUpdate();
				dest = animateLayer.GlobalToLocal(cardTarget.LocalToGlobal(new VectorD()));
				destScale = cardTarget.ScaleX;
			}
			
			if (slotTarget != null)
			{
				slotTarget.ForceUnityMatrixUpdate();
				// For a slot, the destination is the slot's card location and the scale is that of
				// the slot's card.
				dest = animateLayer.GlobalToLocal(slotTarget.LocalToGlobal(slotTarget.LocalCardLocation()));
				destScale = slotTarget.Card.ScaleX;
			}
			
			TweenToPosition(
				(float)dest.x, (float)dest.y, 
				destScale * 1.2f, destScale * 1.2f, 
				SimpleTween.EaseLinear, 
				0.1f,
				FinishedCardMoveToOriginal
			);
		}

		void FinishedCardMoveToOriginal()
		{
			card.Flash(0.3f, UnityEngine.Color.white);
			SaveCardPos();

			tween.Init(DropCardDown, SimpleTween.EaseLinear, 0.0f, 1.0f, 0.4f);
			tween.OnFinish = CardDropped;
			
			// 0.4s × 0.4 = 0.16s, the moment DropCardDown reaches DropChangePoint.
			dropHitTimer.Start(0.4f * DropChangePoint, DropHit, false);
		}
		
		void DropHit() 
		{
			shakeStartX = toShake.X;
			shakeTween.Init(ShakeDialog, SimpleTween.QuadEaseOut, 0, 10, 0.6f);
			
			if (cardTarget != null)
				cardTarget.Visible = false;
			
			if (slotTarget != null)
				slotTarget.Card.Visible = false;
		}
		
		void ShakeDialog(float val)
		{
			// Triangle wave with period 1 and range -1 to 1, starting at 0: val 0.25 gives -1 and
			// val 0.75 gives 1. A 0–10 tween gives ten swings of 5 units around shakeStartX.
			float newX = (float)(Math.Abs(val + 0.25 - Math.Floor(val + 0.25) - 0.5) - 0.25) * 4;
			toShake.X = shakeStartX + 5 * newX;
		}
		
		void DropCardDown(float val)
		{
			float targetScale = 1.0f;
			
			if (cardTarget != null)
				targetScale = cardTarget.ScaleX;
			if (slotTarget != null)
				targetScale = slotTarget.Card.ScaleX;
			
			if (val < DropChangePoint)
			{
				// Blends linearly from the saved scale (1.2 × target) toward the target scale.
				card.ScaleX = ((1.0f - val) * savedScaleX) + val * targetScale;
				card.ScaleY = ((1.0f - val) * savedScaleY) + val * targetScale;
			}
			else
			{
				// Maps the rest of the drop onto 0 to π, so the scale bulges up to 15% and settles
				// at targetScale when val is 1.
				float pulse = (float)(((val - DropChangePoint) / (1 - DropChangePoint)) * Math.PI);
				card.ScaleX = targetScale * (1 + ((float)Math.Sin(pulse) * 0.15f));
				card.ScaleY = targetScale * (1 + ((float)Math.Sin(pulse) * 0.15f));
			}
		}
		
		void CardDropped()
		{
			if (cardTarget != null)
				cardTarget.Visible = true;
			
			if (slotTarget != null)
				slotTarget.Card.Visible = true;
			
			card.RemoveFromParent();
			Done();
		}
	}
}
