/*
 * Lays an invisible box exactly over the formation's bounds, which it reads from the controller's
 * formation on every resize.
 */
using Engine.Core;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public class FormationBlocker : BlockerClip
    {
        private Drawable formation = new Drawable();

        public FormationBlocker(TutorialBlocker blocker) : base(blocker)
        {
            addChild(formation);

            formation.Alpha = 0f; //enable to see in debug "shaded" in
        }

        protected override void InitBlocker(int width, int height)
        {
            Rect formationBounds = blocker.Controller.Formation.FormationBounds;

            // The size is truncated to whole pixels, while the position keeps any fractional part
            // of the bounds.
            formation.GetSprite().SetAsBox((int)formationBounds.width, (int)formationBounds.height, Color.white, Color.white);
            formation.X = formationBounds.x;
            formation.Y = formationBounds.y;
        }
    }
}
