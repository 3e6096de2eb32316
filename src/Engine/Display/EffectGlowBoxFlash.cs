/*
 * Flashes a glowing frame around a rectangle using two additive, nine-sliced copies of a corner
 * graphic. One copy stays untinted and the other is tinted, blue unless a colour is given. Both
 * are sized to the rectangle plus feathering on every side. Go then runs the same three-phase
 * alpha sequence as the generic flash (0 to 1, 1 to 0.38, 0.38 to 0) through one reused tween
 * whose OnFinish chains each phase to the next and finally to OnFinish. Init sets geometry and
 * timing and resets both alphas to 0.
 */
using System;
using System.Collections.Generic;
using Engine.Utilities;
using UnityEngine;

namespace Engine.Display
{
    public class EffectGlowBoxFlash : Drawable
    {
        private int width;
        private int height;
        private float totalTime;
        public Action OnFinish;

        private int xFeathering = 30;
        private int yFeathering = 33;
        private Drawable glowBoxWhite = new Drawable("GlowBox_Corner");
        private Drawable glowBoxColor = new Drawable("GlowBox_Corner");
        /// <summary>
        /// Nine-slice insets shared by both boxes, so the corners keep their size while the middle
        /// stretches.
        /// </summary>
        private Rect nineRect = new Rect(0.45f, 0.45f, 0.5f, 0.5f);
        /// <summary>
        /// Starts at 1, so calling Go without Init gives a flash lasting 0.7 in total.
        /// </summary>
        private float speedMult = 1f;
        private SimpleTween tween = new SimpleTween();

        private List<float> alphaTargets = new List<float>() { 0, 1.0f, 0.38f, 0 };
        private int currentIndex;

        public EffectGlowBoxFlash()
        {
            glowBoxWhite.GetSprite().Additive = true;
            glowBoxColor.GetSprite().Additive = true;

            addChild(glowBoxWhite);
            addChild(glowBoxColor);
            glowBoxColor.Tint = Color.blue;
        }

        /// <summary>
        /// The xFeathering and yFeathering parameters, not the fields of the same names, set the
        /// margins used below.
        /// </summary>
        public void Init(float time, int width, int height, Color? c = null, int xFeathering = 30, int yFeathering = 33)
        {
            // This is to make the corners fit better with their respective sizes
            if (width < 75)
            {
                glowBoxWhite.LoadFromGraphicName("GlowBox_CornerSmall");
                glowBoxColor.LoadFromGraphicName("GlowBox_CornerSmall");
            }
            else
            {
                glowBoxWhite.LoadFromGraphicName("GlowBox_Corner");
                glowBoxColor.LoadFromGraphicName("GlowBox_Corner");
            }

            glowBoxWhite.NineRect = nineRect;
            glowBoxColor.NineRect = nineRect;

            // The glow extends past the rectangle by the feathering on each side; for example,
            // width 100 with xFeathering 30 gives X = -30 and Width 160.
            glowBoxWhite.X = -xFeathering;
            glowBoxWhite.Y = -yFeathering;
            glowBoxWhite.Width = width + (xFeathering * 2);
            glowBoxWhite.Height = height + (yFeathering * 2);

            // The coloured box copies the white box's geometry, so the two always overlap exactly.
            glowBoxColor.X = glowBoxWhite.X;
            glowBoxColor.Y = glowBoxWhite.Y;
            glowBoxColor.Width = glowBoxWhite.Width;
            glowBoxColor.Height = glowBoxWhite.Height;
            // The phase lengths 0.2 + 0.2 + 0.3 add up to 0.7, so this scaling makes the full
            // flash last `time`.
            speedMult = time / 0.7f;

            // Both boxes start invisible, so nothing shows between Init and Go.
            glowBoxWhite.Alpha = alphaTargets[0];
            glowBoxColor.Alpha = alphaTargets[0];
            if (c.HasValue)
            {
                SetGlowColor(c.Value);
            }
        }

        public void SetGlowColor(Color c)
        {
            glowBoxColor.Tint = c;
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

            // Blends the current phase's start and end alphas by the eased tween value, for
            // example 0.5 in phase 3 gives 0.19.
            glowBoxWhite.Alpha = begin + value * (end - begin);
            glowBoxColor.Alpha = begin + value * (end - begin);
        }
    }
}
