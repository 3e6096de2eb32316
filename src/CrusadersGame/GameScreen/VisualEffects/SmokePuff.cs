using System;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.VisualEffects
{
    /// <summary>
    /// A puff of smoke played once at a spot, for a monster that dies or a crusader that is hurt.
    /// Pooled by its users; the callback hands it back.
    /// </summary>
    public class SmokePuff : Drawable
    {
        private static readonly float Duration = 0.5f;

        private SimpleTimer timer = new SimpleTimer();
        private Action onDone;

        public SmokePuff()
            : base("EffectSmoke")
        {
            MouseEnabled = false;
            MouseChildren = false;
        }

        public void Play(int x, int y, Action onDone, Drawable parent)
        {
            this.onDone = onDone;
            X = x;
            Y = y;
            // Draws in front of whatever stands at that height when the layer sorts by depth.
            SortInfo = new CustomSortInfo() { SortValue = y + 1 };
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
