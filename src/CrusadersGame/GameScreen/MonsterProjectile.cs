using System;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// The bullet a ranged monster shoots: it flies from where it is placed to the slot it is
    /// aimed at, then leaves the character layer and calls OnDone. The monster's damage itself is
    /// dealt by its attack, so this is only the visible shot. Pooled by Monster.
    /// </summary>
    public class MonsterProjectile : Drawable
    {
        private static readonly float Speed = 600f;

        public Action OnDone;

        private CrusadersGameController controller;
        private SimpleTween flightTween = new SimpleTween();
        private float startX;
        private float startY;
        private float endX;
        private float endY;

        public MonsterProjectile(CrusadersGameController controller)
            : base()
        {
            this.controller = controller;
            MouseEnabled = false;
            MouseChildren = false;
        }

        /// <summary>
        /// Fires from the current X, Y at target, drawn with graphicID; flip mirrors the graphic
        /// for bullets drawn facing the other way.
        /// </summary>
        public void Go(FormationSlot target, int graphicID, bool flip)
        {
            LoadFromGraphicID(graphicID);
            ScaleX = flip ? -1 : 1;

            startX = X;
            startY = Y;
            endX = target.AttackX;
            endY = target.AttackY;

            // Depth follows the shooter's row, which the caller set by placing it one below.
            SortInfo = new CustomSortInfo() { SortValue = Y };
            controller.GameScreen.CharacterLayer.addChild(this);
            play();

            double distance = Math.Sqrt((endX - startX) * (endX - startX) + (endY - startY) * (endY - startY));
            flightTween.Init(Fly, SimpleTween.EaseLinear, 0, 1, (float)(distance / Speed));
            flightTween.OnFinish = Arrived;
        }

        private void Fly(float progress)
        {
            X = startX + (endX - startX) * progress;
            Y = startY + (endY - startY) * progress;
        }

        private void Arrived()
        {
            stop();
            RemoveFromParent();

            if (OnDone != null)
            {
                OnDone();
            }
        }
    }
}
