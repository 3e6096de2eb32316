/*
 * Covers everything to the right of the formation with an invisible full-height box that starts 32
 * pixels past the formation's right edge.
 */
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public class RightSideBlocker : BlockerClip
    {
        private Drawable rightSide = new Drawable();

        public RightSideBlocker(TutorialBlocker blocker) : base(blocker)
        {
            addChild(rightSide);

            rightSide.Alpha = 0f; //enable to see in debug "shaded" in
        }

        protected override void InitBlocker(int width, int height)
        {
            int pixelsRight = (int)(blocker.Controller.Formation.FormationBounds.xMax + 32f);
            // Example: xMax 400 and screen width 1280 give pixelsRight 432, so the box is 848 wide
            // and sits at X 432.
            rightSide.GetSprite().SetAsBox(width - pixelsRight, height, Color.white, Color.white);
            rightSide.X = pixelsRight;
        }
    }
}
