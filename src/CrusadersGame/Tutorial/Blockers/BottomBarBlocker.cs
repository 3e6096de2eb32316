/*
 * Covers the screen from just above the bottom bar down to the bottom edge with an invisible box.
 * The box starts the bar's used height, less the tab height, above the bottom.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public class BottomBarBlocker : BlockerClip
    {
        private Drawable bottomBar = new Drawable();

        public BottomBarBlocker(TutorialBlocker blocker) : base(blocker)
        {
            addChild(bottomBar);

            bottomBar.Alpha = 0f; //enable to see in debug "shaded" in
        }

        public override void Added()
        { 
        }

        protected override void InitBlocker(int width, int height)
        {
            int pixelsUp = (int)(blocker.UIController.BottomBar.GetScreenHeightUsed() - UISettings.BottomBarTabHeight);
            bottomBar.GetSprite().SetAsBox(width, height, Color.white, Color.white);
            // Example: height 720, bar height used 150 and tab height 30 give pixelsUp 120, so the
            // full-height box starts at Y 600 and runs past the bottom of the screen.
            bottomBar.Y = height - pixelsUp;
        }
    }
}
