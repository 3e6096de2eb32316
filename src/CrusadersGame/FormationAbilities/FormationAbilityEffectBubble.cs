/*
 * Shows that an effect source touches a formation slot, and tracks which effect handlers are
 * currently applied there. Init binds the bubble to a slot and an owner, and Clear resets it so
 * the same instance can be bound again; HasEffects tells callers whether the bubble is still
 * needed. In mobile layout it shows a pooled arrow image and ignores the mouse. Otherwise it
 * builds a background and a graphic, and hovering grows the bubble and asks the parent formation
 * to show or clear its arrows. BounceTo moves it toward a point through a chain of overshooting
 * tweens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using Engine.Utilities;


using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;
using CrusadersGame.FormationAbilities.FormationAbilityArrows;

namespace CrusadersGame.FormationAbilities
{
	public class FormationAbilityEffectBubble : Drawable, IArrowEndpoint
	{
		protected FormationSlot slot;
		protected IEffectSourceWithBubble owner;
        public int BubbleIndex;

        /// <summary>
        /// A set, so adding the same handler twice counts once, and removing it once empties that
        /// entry.
        /// </summary>
        HashSet<FormationAbilityEffectHandler> formationAbilityEffects = new HashSet<FormationAbilityEffectHandler>();
        private bool heroStillHasEffects = false;

		protected Drawable bg;
		protected UniformScaledGraphic graphic;

        protected Drawable mobileUIIcon;
        /// <summary>
        /// Static pools shared by every bubble and keyed by image name; Init draws the buff or
        /// debuff arrow from them.
        /// </summary>
        static ObjectPool<Drawable, string> mobileBuffIcons = new ObjectPool<Drawable,string>();
        static ObjectPool<Drawable, string> mobileDebuffIcons = new ObjectPool<Drawable,string>();

		EffectBubbleArrowGenerator arrows = new EffectBubbleArrowGenerator();

		public FormationAbilityEffectBubble()
		{
			AllowRollOverPassthrough = false;
			SetGameObjectName("FormationAbilityEffectBubble");

            // In mobile layout bg and graphic are never created, so any code touching them must
            // sit behind the same setting check, as Init and Clear do.
            if (UISettings.MobileFormation)
            {
                // Base the UI on a static image inside of this object rather than 
                // this whole class.
                this.MouseEnabled = this.MouseChildren = false;
            }
            else
            {
                bg = new Drawable("FormationAbilityEffectBubble");
                bg.Alpha = 0.7f;
                addChild(bg);

                graphic = new UniformScaledGraphic(20, 20);
                graphic.X = -10f;
                graphic.Y = -10f;
                addChild(graphic);

                graphic.MouseEnabled = false;
                graphic.MouseChildren = false;

                bg.Events.MouseEnter += MouseEnter;
                bg.Events.MouseExit += MouseExit;
            }

			// The generator is handed this bubble; MouseEnter and MouseExit pass it to the parent
			// formation to show or clear arrows.
			arrows.Init(this);
		}

		public FormationSlot Slot
		{
			get { return slot; }
		}

        public IEffectSourceWithBubble Owner
		{
			get { return owner; }
		}

		public BubbleBuffType BuffType
		{
			get { return owner.BuffType; }
		}

		public BubbleBuffType GetBuffOrDebuffForTarget()
		{
			return IEffectSourceWithBubbleHelpers.GetBuffOrDebuffOn(owner, slot);
		}

        public bool HeroStillHasEffects
        {
            get { return heroStillHasEffects; }
            set { heroStillHasEffects = value; }
        }

        public bool HasEffects
        {
            get { return formationAbilityEffects.Count() > 0 || HeroStillHasEffects; }
        }

		/// <summary>
		/// Must run before hovering or calling GetBuffOrDebuffForTarget, because owner and slot are
		/// null after construction and after Clear.
		/// </summary>
		public void Init(FormationSlot slot, IEffectSourceWithBubble owner)
		{
			this.slot = slot;
            this.owner = owner;

            if (UISettings.MobileFormation)
            {
                // Remove old icon.
                if (mobileUIIcon != null)
                    mobileUIIcon.RemoveFromParent();

                // Base the UI on a static image inside of this object rather than 
                // this whole class.
                switch (GetBuffOrDebuffForTarget())
                {
                    case BubbleBuffType.Buff:
                        mobileUIIcon = mobileBuffIcons.GetNextObject("UIPhone_BuffGreenArrow"); break;
                    default:
                        mobileUIIcon = mobileDebuffIcons.GetNextObject("UIPhone_BuffRedArrow"); break;
                }
                mobileUIIcon.ScaleX = 0.7f;
                mobileUIIcon.ScaleY = 0.7f;
                this.addChild(mobileUIIcon);
            }
            else
            {
                graphic.SetGraphicByID(owner.BubbleGraphicId);
                graphic.Contents.Alpha = 0.9f;
            }
		}

        /// <summary>
        ///  Clean this bubble for recycling
        /// </summary>
        public void Clear()
        {
            this.formationAbilityEffects.Clear();
            this.heroStillHasEffects = false;
            this.owner = null;
            this.slot = null;

            // The hover and bounce tweens are stopped first, so they cannot write scale or
            // position into a bubble that has been recycled.
            scaleTween.Stop();
            tweenX.Stop();
            tweenY.Stop();
            UpdateScale(1.0f);
            
            if (UISettings.MobileFormation)
            {
                // Remove old icon.
                if (mobileUIIcon != null)
                    mobileUIIcon.RemoveFromParent();
            }
            else
            {
                graphic.Clear();
            }
        }

        public void AddFormationAbilityEffect(FormationAbilityEffectHandler effect)
        {
            this.formationAbilityEffects.Add(effect);
        }

        public void RemoveFormationAbilityEffect(FormationAbilityEffectHandler effect)
        {
            this.formationAbilityEffects.Remove(effect);
        }

		private float scale = 1.0f;
		private SimpleTween scaleTween = new SimpleTween();

		private void MouseEnter(Drawable d)
		{
			scaleTween.Stop();
			// The duration scales with the distance left. From 1.0 to 1.2 it takes 0.2*0.7 = 0.14;
			// from 1.1 it takes 0.07, so an interrupted hover keeps the same speed.
			scaleTween.Init(UpdateScale, SimpleTween.EaseLinear, scale, 1.2f, Math.Abs(1.2f-scale)*0.7f);

			if (owner.HasArrows)
				slot.ParentFormation.ShowFormationAbilityArrows(arrows);
		}

		private void MouseExit(Drawable d)
		{
			scaleTween.Stop();
			scaleTween.Init(UpdateScale, SimpleTween.EaseLinear, scale, 1.0f, Math.Abs(1.0f-scale)*0.7f);

			if (owner.HasArrows)
				slot.ParentFormation.ClearFormationArrows(arrows);
		}
		
		private void UpdateScale(float s)
		{
			scale = s;
			ScaleX = scale;
			ScaleY = scale;
		}

		float bounceTargetX, bounceTargetY;
		int bouncesLeft;
		SimpleTween tweenX = new SimpleTween();
		SimpleTween tweenY = new SimpleTween();

		/// <summary>
		/// A move of 5 units or more bounces five times; a shorter move settles in two.
		/// </summary>
		public void BounceTo(float x, float y)
		{
			bounceTargetX = x;
			bounceTargetY = y;
			bouncesLeft = 5;

			float dx = bounceTargetX - X;
			float dy = bounceTargetY - Y;

			if (Math.Sqrt(dx*dx+dy*dy) < 5.0)
				bouncesLeft = 2;

			DoBounce();
		}

		void DoBounce()
		{
			tweenX.Stop();
			tweenY.Stop();

			float dx = bounceTargetX - X;
			float dy = bounceTargetY - Y;
			// The overshoot shrinks with each bounce, and so does the duration. For bouncesLeft 5
			// to 2, extendMod is 0.53, 0.43, 0.33 and 0.23, with durations of 0.06, 0.08, 0.10 and
			// 0.12. At 1, extendMod is 0 and the bubble lands exactly on the target in 0.14.
			// Because dx is recomputed from the current position, each overshoot swings back past
			// the target the other way.
			float extendMod = bouncesLeft != 1 ? 0.1f*bouncesLeft+0.03f : 0.0f;

			tweenX.Init(UpdateX, SimpleTween.QuadEaseOut, X, X+dx*(1.0f+extendMod), 0.16f - bouncesLeft*0.02f);
			tweenY.Init(UpdateY, SimpleTween.QuadEaseOut, Y, Y+dy*(1.0f+extendMod), 0.16f - bouncesLeft*0.02f);
			// Only the Y tween chains the next bounce; both tweens share a duration, so X finishes
			// at the same moment.
			tweenY.OnFinish = FinishedBounce;
		}

		private void FinishedBounce()
		{
			bouncesLeft -= 1;
			if (bouncesLeft > 0)
				DoBounce();
		}

		private void UpdateX(float val)
		{
			X = val;
		}

		private void UpdateY(float val)
		{
			Y = val;
		}

		/// <summary>
		/// The source and target points are both the bubble's own origin, given in global
		/// coordinates.
		/// </summary>
		public Engine.Utilities.VectorD GetSourceLocationGlobal()
		{
			return LocalToGlobal(new VectorD());
		}

		public Engine.Utilities.VectorD GetTargetLocationGlobal()
		{
			return LocalToGlobal(new VectorD());
		}

		FormationSlot IArrowEndpoint.GetAsSlot()
		{
			return slot;
		}
	}
}
