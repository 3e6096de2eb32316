/*
 * Covers the whole screen with an invisible box, and while the clip is added the tutorial
 * controller carries the "no_area_clicks" option, which Removed takes away again.
 */
using CrusadersGame.GameScreen;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public class AllBlocker : BlockerClip
    {
        private Drawable all = new Drawable();

        public AllBlocker(TutorialBlocker blocker) : base(blocker)
        {
            addChild(all);

            // Alpha 0 keeps the box invisible while it still spans the whole screen.
            all.Alpha = 0f;
        }

        protected override void InitBlocker(int width, int height)
        {
            all.GetSprite().SetAsBox(width, height, Color.white, Color.white);
        }

        public override void Added()
        {
            blocker.Controller.TutorialController.AddOption("no_area_clicks");
        }

        public override void Removed()
        {
            blocker.Controller.TutorialController.RemoveOption("no_area_clicks");
        }
    }
}
