using System;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
    /// <summary>
    /// A number, word or small graphic that pops up at a spot, rises and fades out, then leaves
    /// its parent and calls back. Pooled by its users, so each Play restarts it.
    /// </summary>
    public class PopText
    {
        private static readonly float RiseDistance = 40f;
        private static readonly float Duration = 0.8f;

        private Drawable clip = new Drawable();
        private SimpleTween tween = new SimpleTween();
        private Action onDone;
        private float startY;

        public PopText()
        {
            clip.MouseEnabled = false;
            clip.MouseChildren = false;
        }

        /// <summary>
        /// The drawable shown; callers tag it for depth sorting.
        /// </summary>
        public Drawable Clip
        {
            get { return clip; }
        }

        /// <summary>
        /// Shows text centred on (x, y) in parent. xVariance moves the start sideways by up to
        /// half that many pixels either way, so numbers popping at one spot do not cover each
        /// other.
        /// </summary>
        public void PlayText(string text, Color color, int x, int y, Action onDone, Drawable parent, float xVariance = 20f)
        {
            clip.SetText(text, "Grobold16", "left");
            clip.Tint = color;
            Play(x - clip.TextWidth / 2 + (float)(Utils.RandomDouble() - 0.5) * xVariance, y - clip.TextHeight, onDone, parent);
        }

        /// <summary>
        /// Shows the named graphic at (x, y) in parent, in the same way as PlayText.
        /// </summary>
        public void PlayGraphic(string graphicName, int x, int y, Action onDone, Drawable parent, float xVariance = 20f)
        {
            clip.LoadFromGraphicName(graphicName);
            Play(x + (float)(Utils.RandomDouble() - 0.5) * xVariance, y, onDone, parent);
        }

        private void Play(float x, float y, Action onDone, Drawable parent)
        {
            // A restart while still playing drops the earlier run without its callback.
            tween.Stop();
            if (clip.Parent != null)
            {
                clip.Parent.removeChild(clip);
            }

            this.onDone = onDone;
            startY = y;
            clip.X = x;
            clip.Y = y;
            clip.Alpha = 1;
            parent.addChild(clip);

            tween.Init(Rise, SimpleTween.QuadEaseOut, 0, 1, Duration);
            tween.OnFinish = Finished;
        }

        private void Rise(float progress)
        {
            clip.Y = startY - RiseDistance * progress;
            // Stays fully visible for the first half, then fades out.
            clip.Alpha = progress < 0.5f ? 1 : (1 - progress) * 2;
        }

        private void Finished()
        {
            if (clip.Parent != null)
            {
                clip.Parent.removeChild(clip);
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
