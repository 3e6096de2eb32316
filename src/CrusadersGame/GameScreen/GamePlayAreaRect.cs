/*
 * Holds the rectangle that monsters cross and derives spawn and target positions from it. Monster
 * offsets are scaled by how much wider the area is than the fixed formation width.
 */
using UnityEngine;

namespace CrusadersGame.GameScreen
{
    public class GamePlayAreaRect
    {
        private Rect playAreaRect;
        public Rect PlayAreaRect
        {
            get { return playAreaRect; }
        }

        public static readonly float DEFAULT_PLAY_AREA_WIDTH = 1000;
        public static readonly float DEFAULT_FORMATION_WIDTH = 480;

        System.Random random;

        public GamePlayAreaRect()
        {
            // The default area leaves a 100-pixel band at the top and bottom of the screen.
            playAreaRect = new Rect(0, 100, Engine.Core.GameSettings.ScreenWidth, Engine.Core.GameSettings.ScreenHeight - 200);
            random = new System.Random();
        }

        public int PlayAreaLeft
        {
            get { return (int)playAreaRect.xMin; }
        }

        public int PlayAreaRight
        {
            get { return (int)playAreaRect.xMax; }
        }

        public int SpawnX
        {
            get { return (int)(playAreaRect.xMax + Monster.MONSTER_SPAWN_X_OFFSCREEN * PlayAreaScaleFactor); }
        }

        public int TargetX
        {
            get { return (int)(playAreaRect.x - Monster.MONSTER_TRANSITION_THRESHOLD * PlayAreaScaleFactor); }
        }

        public int GetRandomSpawnY()
        {
            // pick a random number between rectY and height, subtract a border from the resulting value
            double border = 50;
            // With y 100 and height 500, the result falls between 150 and 550, keeping a 50-pixel
            // border inside the area.
            return (int)(playAreaRect.y + random.NextDouble() * (playAreaRect.height - border * 2) + border);
        }

        public float PlayAreaScaleFactor
        {
            get
            {
                // Maps the space beyond the formation onto the default layout: width 1000 gives 1,
                // width 740 gives 0.5 and width 480 gives 0.
                return (PlayAreaRect.width - DEFAULT_FORMATION_WIDTH) / (DEFAULT_PLAY_AREA_WIDTH - DEFAULT_FORMATION_WIDTH);
            }
        }

        public void SetPlayArea(int x, int y, int width, int height)
        {
            playAreaRect = new Rect(x, y, width, height); ;
        }
    }
}
