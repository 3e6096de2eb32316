/*
 * Plays a flash over a copy of another drawable. Init renders that drawable once through a blur
 * filter and a white colorize filter into a cached graphic. It loads the result into two additive
 * children, one of them tinted. Go then drives both children's alpha through three chained tweens
 * (0 to 1, 1 to 0.38, 0.38 to 0) and finally invokes OnFinish. Init must run before Go, because it
 * sets the speed multiplier that the phase durations use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Display.Filters;
using Engine.Utilities;

namespace Engine.Display
{
    public class EffectGenericFlash : Drawable
    {
        public Action OnFinish;
        private List<Filter> filters = new List<Filter>();
        private FilterBlur blurFilter = new FilterBlur();
        private FilterColorize colorizeFilter = new FilterColorize();
        private Drawable flashGraphic = new Drawable();
        private Drawable flashColorGraphic = new Drawable();
        /// <summary>
        /// One tween is reused for every phase; each phase re-Inits it and points its OnFinish at
        /// the next phase.
        /// </summary>
        private SimpleTween tween = new SimpleTween();

        /// <summary>
        /// Alpha keyframes: phase n tweens from entry n-1 to entry n, so currentIndex runs from 1
        /// to 3.
        /// </summary>
        private List<float> alphaTargets = new List<float>() { 0, 1.0f, 0.38f, 0 };
        private float speedMult;

        private int currentIndex;

        public EffectGenericFlash()
        {
            flashGraphic.GetSprite().Additive = true;
            flashColorGraphic.GetSprite().Additive = true;

            addChild(flashGraphic);
            addChild(flashColorGraphic);

            blurFilter.Init(15, 1);
            colorizeFilter.Init(Color.white);

            filters.Add(blurFilter);
            filters.Add(colorizeFilter);
        }

        public void Init(Drawable drawable, float flashTime, Color color)
        {
            // The phase lengths 0.2, 0.2 and 0.3 add up to 0.7, so dividing by 0.7 makes the whole
            // flash last flashTime; for example, 1.4 gives phases of 0.4, 0.4 and 0.6.
            speedMult = flashTime / 0.7f;

            string newGraphic = Filter.ApplyFiltersAndCache(drawable, filters);

            flashGraphic.LoadFromGraphicName(newGraphic);
            flashColorGraphic.LoadFromGraphicName(newGraphic);
            flashColorGraphic.Tint = color;
        }

        public void Go()
        {
            currentIndex = 1;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.2f * speedMult);
            tween.OnFinish = FlashFadeInMid;
        }

        public void FlashFadeInMid()
        {
            currentIndex = 2;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.2f * speedMult);
            tween.OnFinish = ReturnFilterToNormal;
        }

        public void ReturnFilterToNormal()
        {
            currentIndex = 3;
            tween.Init(AnimateFilterUpdate, SimpleTween.QuadEaseIn, 0, 1, 0.3f * speedMult);
            tween.OnFinish = Finished;
        }

        public void Finished()
        {
            if (OnFinish != null)
            {
                OnFinish();
            }
        }

        private void AnimateFilterUpdate(float value)
        {
            float begin = alphaTargets[currentIndex - 1];
            float end = alphaTargets[currentIndex];

            // Linear blend of the current phase's start and end alpha by the eased tween value;
            // for example, value 0.5 in phase 2 gives 1 + 0.5 × (0.38 − 1) = 0.69.
            flashGraphic.Alpha = begin + value * (end - begin);
            flashColorGraphic.Alpha = begin + value * (end - begin);
        }
    }
}
