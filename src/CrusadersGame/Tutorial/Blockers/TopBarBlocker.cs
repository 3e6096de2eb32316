/*
 * Covers the top bar with an invisible box at the clip's origin. The box is as wide as the screen
 * and as tall as the height the top bar reports using.
 */
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public class TopBarBlocker : BlockerClip
    {
        private Drawable topBar = new Drawable();

        public TopBarBlocker(TutorialBlocker blocker) : base(blocker)
        {
            addChild(topBar);

            topBar.Alpha = 0f; //enable to see in debug "shaded" in
        }

        protected override void InitBlocker(int width, int height)
        {
            topBar.GetSprite().SetAsBox(width, (int)blocker.UIController.TopBar.GetScreenHeightUsed(), Color.white, Color.white);
        }
    }
}
