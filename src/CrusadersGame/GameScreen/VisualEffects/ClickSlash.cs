using System;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
    /// <summary>
    /// The sword slash shown where the player clicks in the play area (or on each monster an auto
    /// click hits). Pooled by the area; the callback hands it back.
    /// </summary>
    public class ClickSlash : Drawable
    {
        private static readonly float Duration = 0.3f;

        private SimpleTimer timer = new SimpleTimer();
        private Action onDone;

        public ClickSlash()
            : base("EffectClickSlash")
        {
            MouseEnabled = false;
            MouseChildren = false;
        }

        public void Play(int x, int y, Action onDone, Drawable parent)
        {
            this.onDone = onDone;
            X = x;
            Y = y;
            // Slashes draw above the monsters they hit.
            SortInfo = new CustomSortInfo() { SortValue = 999998 };
            parent.addChild(this);
            gotoAndPlay(1);
            timer.Start(Duration, Finished, false);
        }

        private void Finished()
        {
            stop();
            RemoveFromParent();

            Action done = onDone;
            onDone = null;
            if (done != null)
            {
                done();
            }
        }
    }
}
