/*
 * Base class for tutorial blocker shapes. The constructor builds the shape at the current screen
 * size, and Resize rebuilds it for a new size.
 */
using CrusadersGame.GameScreen;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Tutorial.Blockers
{
    public abstract class BlockerClip : Drawable
    {
        protected TutorialBlocker blocker;

        public BlockerClip(TutorialBlocker blocker)
        {
            this.blocker = blocker;
            // InitBlocker runs before the subclass constructor body. A subclass's Drawable field
            // already exists at that point but has not yet been added as a child.
            InitBlocker(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
        }

        protected abstract void InitBlocker(int width, int height);

        public void Resize(int screenWidth, int screenHeight)
        {
            InitBlocker(screenWidth, screenHeight);
        }

        public virtual void Added() { }
        public virtual void Removed() { }
    }
}
