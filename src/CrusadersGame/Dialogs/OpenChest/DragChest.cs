/*
 * Draggable chest icon for the chest-opening dialog. A child graphic centered on this drawable's
 * origin takes the mouse events. A press followed by movement of more than 15 units moves the
 * chest onto the UI layer, where it follows the cursor until release; a press and release without
 * that movement counts as a click. StartOpenChest hands over or requests the loot through
 * OnDataAcquired and runs staged animations: a highlight fade with a rattle, then an explosion
 * that grows and shrinks, with CountWaiter objects joining each stage's parallel tweens before the
 * next starts. Idle shaking repeats through a timer until it is stopped.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.User;
using Engine.Core;
using Engine.Display;
using Engine.Display.Filters;
using Engine.Dialogs;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.OpenChest
{
	public class DragChest : Drawable
	{
		/// <summary>
		/// Width of the box the chest art is scaled into. The constructor offsets the graphic by
		/// half of it so the chest is centered on the origin.
		/// </summary>
		public static int FixedGraphicWidth = 86;
		private int fixedGraphicHeight = 60;

		private UniformScaledGraphic chestGraphic;
		/// <summary>
		/// Loads the same art only as the source for the filtered image that highlight displays.
		/// </summary>
		private Drawable highlightBaseDrawable = new Drawable();
		private Drawable highlight = new Drawable();
		private Drawable explosionDrawable = new Drawable("UI_ChestOpen_Explosion");
		private Drawable openChestDrawable = new Drawable("UI_OpenChest");
		private AnimationController controller;
		private AnimationChestRattle rattleAnimation = new AnimationChestRattle();
		/// <summary>
		/// StartOpenChest clears this so hovering no longer adds or removes the highlight while the
		/// opening animation uses it; Init sets it again.
		/// </summary>
		protected bool highlightable = true;

		public Action<List<UserLootHandler.ChestLootDetails>> OnDataAcquired;
		// This action is called when the DragChest completes its animation.
		public Action OnAnimationCompleted;
		public Action OnExplosionStarted;
		public Action<DragChest> Clicked;
		public Action<DragChest, Vector2> OnDragging;
		public Action<DragChest, Vector2> OnDragged;

		protected int startMouseX;
		protected int startMouseY;

		protected bool draggable;
		protected bool dragMode;
		/// <summary>
		/// Set once the pointer passes the drag threshold, so the release is not treated as a
		/// click.
		/// </summary>
		protected bool blockClick;

		private ChestTypeDef type;
		private List<UserLootHandler.ChestLootDetails> loot;

		private SimpleTween slideTween = new SimpleTween();
		private bool moving;
		private Action onMoveDone;

		private SimpleTween xTween = new SimpleTween();
		private SimpleTween yTween = new SimpleTween();
		private SimpleTween yTween2 = new SimpleTween();
		private SimpleTween xScaleTween = new SimpleTween();
		private SimpleTween yScaleTween = new SimpleTween();
		/// <summary>
		/// Joins two waits, on xTween and yTween2, before Moved runs.
		/// </summary>
		private CountWaiter moveWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);

		private bool shaking;
		private AnimationShake shakeAnimation = new AnimationShake();
		private SimpleTween tween = new SimpleTween();

		private CountWaiter explodeWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);
		private SimpleTween explosionStartRotationTween = new SimpleTween();
		private SimpleTween explosionStartAlphaTween = new SimpleTween();
		private SimpleTween explosionStartScaleTween = new SimpleTween();
		private CountWaiter explosionWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);

		/// <summary>
		/// Length of each half of the explosion, so the whole effect takes twice this.
		/// </summary>
		private float explosionTime = 0.5f;

		private SimpleTimer shakeTimer = new SimpleTimer();

		public DragChest()
		{
			SetGameObjectName("DragChest");

			controller = new AnimationController();
			chestGraphic = new UniformScaledGraphic(FixedGraphicWidth, fixedGraphicHeight, 1f);
			chestGraphic.Events.MouseEnter += MouseEnter;
			chestGraphic.Events.MouseExit += MouseExit;
			chestGraphic.Events.MouseDown += MouseDown;
			addChild(chestGraphic);

			// With 86 by 60 this gives X = -43 and Y = -30.
			chestGraphic.X = -FixedGraphicWidth / 2;
			chestGraphic.Y = -fixedGraphicHeight / 2;
		}

		public int NumItems
		{
			get
			{
				// With no loot list this reads type.LootCount, so type must be set in that case.
				return (loot == null) ? type.LootCount : loot.Count;
			}
		}

		public ChestStack Stack
		{
			get;
			set;
		}

		public void Init(ChestTypeDef type = null, List<UserLootHandler.ChestLootDetails> loot = null, string graphicName = "")
		{
			this.type = type;

			// Init also stops any idle shake, so callers must call EnableDragging afterwards to
			// make the chest interactive.
			DisableDragging();
			highlightBaseDrawable.OnGraphicLoaded += HighlightLoaded;

			// A type takes precedence over graphicName; with neither, the graphics stay unchanged.
			if (type != null)
			{
				chestGraphic.SetGraphicByID(type.GraphicID);
				highlightBaseDrawable.LoadFromGraphicID(type.GraphicID);
			}
			else if (graphicName != string.Empty)
			{
				chestGraphic.SetGraphicByName(graphicName);
				highlightBaseDrawable.LoadFromGraphicName(graphicName);
			}

			this.loot = loot;
			highlightable = true;
		}

		public void InitReceiver(IDragChestReceiver receiver)
		{
			OnDragging = receiver.Dragging;
			OnDragged = receiver.Dropped;
			OnDataAcquired = receiver.DataAcquired;
			OnAnimationCompleted = receiver.ChestAnimationComplete;
			OnExplosionStarted = receiver.ChestAnimationStarted;
			Clicked = receiver.ChestClicked;
		}

		private void HighlightLoaded(Drawable d)
		{	
			highlightBaseDrawable.ScaleX = chestGraphic.Contents.ScaleX;
			highlightBaseDrawable.ScaleY = chestGraphic.Contents.ScaleY;

			// A single white colorize filter builds the highlight image, which MouseEnter tints
			// yellow and StartOpenAnimation tints white.
			List<Filter> filters = new List<Filter>();
			FilterColorize fc1 = new FilterColorize();
			fc1.Init(Color.white);
			filters.Add(fc1);
				
			string filteredName = Filter.ApplyFiltersAndCache(highlightBaseDrawable, filters);
			highlight.LoadFromGraphicName(filteredName);
		}

		protected void MouseEnter(Drawable d)
		{
			if (!draggable || !highlightable)
			{
				return;
			}

			float border = 4f;

			// Figure out how big we want the chest to be
			highlight.ScaleX = 1f;
			highlight.ScaleY = 1f;
			Rect chestRect = highlight.getRect();
			// Fits the highlight about 4 units larger than the chest box on its tighter side. For
			// example, with a 86x60 box and a 100x50 image, min(90/100, 64/50) gives 0.9.
			float scale = Math.Min((chestGraphic.MaxWidth + border)/chestRect.width,
								   (chestGraphic.MaxHeight + border)/chestRect.height);
			highlight.ScaleX = scale;
			highlight.ScaleY = scale;

			// Set up the chest so that it is in the center
			addChildAt(highlight, 0);
			highlight.Tint = Color.yellow;
			highlight.X = 0f;
			highlight.Y = 0f;
			// Position is zeroed first so rect.x and rect.y give only the image's own offset,
			// which the next lines cancel when centering. The y offset adds border/4, or 1 unit.
			Rect rect = highlight.getRect();
			highlight.X = chestGraphic.X + (chestGraphic.MaxWidth - rect.width) / 2 - rect.x;
			highlight.Y = chestGraphic.Y + border/4 + (chestGraphic.MaxHeight - rect.height) / 2 - rect.y;
		}

		protected void MouseExit(Drawable d)
		{
			if (!highlightable)
			{
				return;
			}

			removeChild(highlight);
		}

		protected void MouseDown(Drawable d)
		{
			
			// Any press stops the idle shake, even when dragging is disabled.
			StopShakingAnimation();
			
			if(!draggable)
			{
				return;
			}

			blockClick = false;
			if (!dragMode)
			{
				// Records the start point for the drag threshold and subscribes only once per
				// press.
				startMouseX = (int)MouseUpdater.MousePos.x;
				startMouseY = (int)MouseUpdater.MousePos.y;
				MouseUpdater.Instance.MouseMove += MouseMove;
				MouseUpdater.Instance.MouseUp += MouseUp;
			}
		}

		protected void MouseMove(Vector2 mousePos)
		{
			Vector2 mpos = MouseUpdater.MousePos;
			Vector2 startPos = new Vector2(startMouseX, startMouseY);

			if (!dragMode)
			{
				// For example, moving from (100,100) to (110,112) gives about 15.6, which starts a
				// drag.
				if ((mpos - startPos).magnitude > 15f)
				{
					dragMode = true;
					blockClick = true;
					MouseEnabled = false;
					MouseChildren = false;
					// While dragged the chest lives on the UI layer. MouseUp removes it from that
					// layer before OnDragged, so the receiver's Dropped handler has to place it
					// again.
					DialogManager.Instance.GetUILayer().addChild(this);
				}
			}

			if (dragMode)
			{
				// Because the graphic is centered on the origin, the chest stays centered under
				// the cursor.
				X = mpos.x;
				Y = mpos.y;
				if (OnDragging != null)
				{
					OnDragging(this, mousePos);
				}
			}
		}

		protected void MouseUp(Vector2 mousePos)
		{
			if (!draggable)
			{
				return;
			}

			MouseUpdater.Instance.MouseUp -= MouseUp;
			MouseUpdater.Instance.MouseMove -= MouseMove;

			if (!blockClick)
			{
				// A click turns dragging off, so each chest gives one click until dragging is
				// enabled again.
				draggable = false;
				if (Clicked != null)
				{
					Clicked(this);
				}
			}

			if (dragMode)
			{
				MouseEnabled = true;
				MouseChildren = true;

				dragMode = false;
				DialogManager.Instance.GetUILayer().removeChild(this);

				if (OnDragged != null)
				{
					OnDragged(this, mousePos);
				}
			}
		}

		public void SlideTo(float slideTo, SimpleTweenFinish callback = null)
		{
			if (slideTween.Active)
			{
				slideTween.Stop();
			}
			// Any running slide is stopped first so two tweens don't compete over Y. The slide is
			// linear from the current Y and takes 0.3 s.
			slideTween.Init((float y) => { Y = y; }, SimpleTween.EaseLinear, Y, slideTo, 0.3f);
			if (callback != null)
			{
				slideTween.OnFinish = callback;
			}
		}

		public bool DragEnabled()
		{
			return draggable;
		}

		public void ReplaceTopChest()
		{
			Stack.ReturnChest(this);
			PlayIdleShake();
		}

		/// <summary>
		/// Calls made while a move runs are ignored, and so is their MoveDone. X eases over the
		/// full duration. Y travels in an arc: it eases out to 50 units less than dest.y in 66% of
		/// the time, then eases in to dest.y in 33%. With 1.8 s that is 1.188 s and 0.594 s.
		/// </summary>
		public void MoveTo(Vector2 dest, Vector2? origin = null, float destScale = 1f, float duration = 1.8f, Action MoveDone = null, bool directMove = false)
		{
			// We don't want to move them while moving again
			if(moving)
			{
				return;
			}

			moving = true;

			onMoveDone = MoveDone;
			moveWaiter.Init(Moved);

			if (!origin.HasValue)
			{
				origin = new Vector2(X, Y);
			}

			SimpleTween.TweenFunction yFunc = SimpleTween.QuadEaseOut;
			if (directMove)
			{
				// directMove keeps both y legs linear.
				yFunc = SimpleTween.EaseLinear;
			}

			xTween.Init(x => { X = x; }, SimpleTween.QuadEaseOut, origin.Value.x, dest.x, duration);
			yTween.Init(y => { Y = y; }, yFunc, origin.Value.y, dest.y - 50f, duration * 0.66f);

			// Scale tweens run for the same duration as x but are not waited on.
			if (destScale != ScaleX)
			{
				xScaleTween.Init(xScale => { ScaleX = xScale; }, SimpleTween.EaseLinear, ScaleX, destScale, duration);
				yScaleTween.Init(yScale => { ScaleY = yScale; }, SimpleTween.EaseLinear, ScaleY, destScale, duration);
			}
			
			moveWaiter.Wait();
			xTween.OnFinish = () => { moveWaiter.WaitDone(); };

			moveWaiter.Wait();
			yTween2.OnFinish = () => { moveWaiter.WaitDone(); };

			if (!directMove)
			{
				yFunc = SimpleTween.QuadEaseIn;
			}
			
			yTween.OnFinish = () => { 
				// Starts from the current Y, where the first leg ended.
				yTween2.Init(y => { Y = y; }, yFunc, Y, dest.y, duration * 0.33f); // adjust y down
			};
		}

		public void Moved()
		{
			if (onMoveDone != null)
			{
				onMoveDone();
			}
			// Because moving is still true while onMoveDone runs, a MoveTo call from inside that
			// callback is ignored.
			onMoveDone = null;

			moving = false;
		}

		public void EnableDragging()
		{
			PlayIdleShake();
			draggable = true;
		}

		public void DisableDragging()
		{
			StopShakingAnimation();
			draggable = false;
		}

		public void StartOpenChest()
		{
			// The loot request and the animation start together, so the animation does not wait
			// for the data.
			highlightable = false;
			MakeOpenChestCall();
			StartOpenAnimation();
		}

		public void MakeOpenChestCall()
		{
			if (loot != null)
			{
				//If we already have the loot generated, do not request it again
				if (OnDataAcquired != null)
				{
					OnDataAcquired(loot);
				}
			}
			else if (type != null)
			{
				// Types with ID 2 or less use GetChestLoot, with the flag true only for ID 2;
				// others go through OpenGenericChest. With neither loot nor type, OnDataAcquired
				// is never called.
				if (type.ID <= 2)
				{
					bool goldOrSilver = (type.ID == 2);
					UserData.Instance.LootHandler.GetChestLoot(goldOrSilver, 1, OnDataAcquired);
				}
				else
				{
					UserData.Instance.LootHandler.OpenGenericChest(type, 1, OnDataAcquired);
				}
			}
		}

		public void StartOpenAnimation()
		{
			addChild(highlight);
			highlight.Tint = Color.white;
			// The white highlight is aligned with the chest contents and fades in from alpha 0
			// over 0.375 s.
			highlight.X = chestGraphic.X + chestGraphic.Contents.X;
			highlight.Y = chestGraphic.Y + chestGraphic.Contents.Y;
			highlight.Alpha = 0f;

			// StartExplosion runs only after both the fade and the rattle report done.
			explodeWaiter.Init(StartExplosion);
			float time = 0.500f;
			tween.Init(a => { highlight.Alpha = a; }, SimpleTween.EaseLinear, 0f, 1f, time * 0.75f);
			explodeWaiter.Wait();
			tween.OnFinish = () => { explodeWaiter.WaitDone(); };
			rattleAnimation.Init(2f, 1f);
			explodeWaiter.Wait();
			rattleAnimation.OnComplete = () => { explodeWaiter.WaitDone(); };
			rattleAnimation.Active = true;
			controller.AddAnimation(rattleAnimation);
			controller.SetDrawable(this);
		}

		public void StartExplosion()
		{
			removeChild(highlight);
			// Detaches the animation controller so the rattle no longer moves the chest.
			controller.SetDrawable(null);

			if (OnExplosionStarted != null)
			{
				OnExplosionStarted();
			}

			removeChild(chestGraphic);
			// The explosion sprite replaces the chest graphic; ExplosionFinished puts the chest
			// graphic back.
			addChild(explosionDrawable);

			// Over explosionTime, alpha goes 0 to 1, rotation 0 to 45 and scale 0 to 2. The waiter
			// calls FinishExplosion after all three finish.
			explosionWaiter.Init(FinishExplosion);
			explosionStartAlphaTween.Init(a => { explosionDrawable.Alpha = a; }, SimpleTween.EaseLinear, 0f, 1f, explosionTime);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartRotationTween.Init(rot => { explosionDrawable.Rotation = rot; }, SimpleTween.EaseLinear, 0f, 45f, explosionTime);
			explosionWaiter.Wait();
			explosionStartRotationTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartScaleTween.Init(scale => { explosionDrawable.ScaleX = explosionDrawable.ScaleY = scale; }, SimpleTween.EaseLinear, 0f, 2f, explosionTime);
			explosionWaiter.Wait();
			explosionStartScaleTween.OnFinish = () => { explosionWaiter.WaitDone(); };
		}

		private void FinishExplosion()
		{
			// Reuses the same waiter and tweens to run the three changes in reverse.
			explosionWaiter.Init(ExplosionFinished);
			explosionStartAlphaTween.Init(a => { explosionDrawable.Alpha = a; }, SimpleTween.EaseLinear, 1f, 0f, explosionTime);
			explosionWaiter.Wait();
			explosionStartAlphaTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartRotationTween.Init(rot => { explosionDrawable.Rotation = rot; }, SimpleTween.EaseLinear, 45f, 0f, explosionTime);
			explosionWaiter.Wait();
			explosionStartRotationTween.OnFinish = () => { explosionWaiter.WaitDone(); };

			explosionStartScaleTween.Init(scale => { explosionDrawable.ScaleX = explosionDrawable.ScaleY = scale; }, SimpleTween.EaseLinear, 2f, 0f, explosionTime);
			explosionWaiter.Wait();
			explosionStartScaleTween.OnFinish = () => { explosionWaiter.WaitDone(); };
		}

		private void ExplosionFinished()
		{
			removeChild(explosionDrawable);
			addChild(chestGraphic);

			// The chest leaves its parent before OnAnimationCompleted fires, and then goes to the
			// end of its Stack when one is set.
			if (Parent != null)
			{
				Parent.removeChild(this);
			}

			if (OnAnimationCompleted != null)
			{
				OnAnimationCompleted();
			}

			if(Stack != null)
			{
				Stack.AddToEnd(this);
			}
		}

		public void PlayIdleShake()
		{
			shaking = true;
			// Each rattle starts 0.1 s after the last completes, through CheckShakingAnimation,
			// for as long as shaking stays true.
			shakeTimer.Start(0.1f, PlayShakingAnimation);
		}

		public void PlayShakingAnimation()
		{
			rattleAnimation.Init(0.25f, 3);
			rattleAnimation.OnComplete = CheckShakingAnimation;
			rattleAnimation.Active = true;
			controller.AddAnimation(rattleAnimation);
			controller.SetDrawable(this);
		}

		public void CheckShakingAnimation()
		{
			if (shaking)
			{
				shakeTimer.Start(0.1f, PlayShakingAnimation);
			}
			else
			{
				// Once shaking is cleared, the controller is detached and the tilt is reset.
				controller.SetDrawable(null);
				Rotation = 0;
			}
		}

		public void StopShakingAnimation()
		{
			shaking = false;
			controller.RemoveAllAnimations();
			// Resets rotation so the chest isn't left tilted partway through a rattle.
			Rotation = 0f;
		}
	}
}
