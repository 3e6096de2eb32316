using System;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
    /// <summary>
    /// A line of text that drifts slowly upwards from a pickup and fades out, then leaves its
    /// parent and calls back. Each Play restarts it.
    /// </summary>
    public class FloatText : Drawable
    {
        private static readonly float FloatDistance = 30f;
        private static readonly float Duration = 1.2f;

        private SimpleTween tween = new SimpleTween();
        private Action onDone;
        private float startY;

        public FloatText()
            : base()
        {
            MouseEnabled = false;
            MouseChildren = false;
        }

        /// <summary>
        /// Shows text centred on (x, y) in parent.
        /// </summary>
        public void Play(string text, Color color, int x, int y, Action onDone, Drawable parent)
        {
            // A restart while still playing ends the earlier run first, so its callback still
            // comes.
            if (tween.Active)
            {
                tween.Stop();
                Finished();
            }

            SetText(text, "Grobold14", "left");
            Tint = color;
            this.onDone = onDone;
            X = x - TextWidth / 2;
            Y = y - TextHeight;
            startY = Y;
            Alpha = 1;
            parent.addChild(this);

            tween.Init(Drift, SimpleTween.EaseLinear, 0, 1, Duration);
            tween.OnFinish = Finished;
        }

        private void Drift(float progress)
        {
            Y = startY - FloatDistance * progress;
            Alpha = 1 - progress;
        }

        private void Finished()
        {
            if (Parent != null)
            {
                Parent.removeChild(this);
            }

            Action done = onDone;
            onDone = null;
            if (done != null)
            {
                done();
            }
        }
    }
}
