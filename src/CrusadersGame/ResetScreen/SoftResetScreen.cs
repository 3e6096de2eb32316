/*
 * Runs a reset sequence on a full-screen background in two stages. Start hides the rewards panel,
 * stores the reset info and shows the reset panel, which calls ShowRewards when it reports the
 * world destroyed. ShowRewards then shows the rewards panel, whose close action runs the caller's
 * completion callback and hides the screen. Resize scales the background to cover the screen and
 * passes the size on to both panels.
 */
using System;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.GameScreenController;
using CrusadersGame.Defs;
using CrusadersGame.User;

namespace CrusadersGame.ResetScreen
{
    public class SoftResetScreen : Engine.GameScreenController.GameScreen
    {
        private Drawable background;
        private ResetButtonPanel resetPanel;
        private ResetRewardsPanel rewardsPanel;
        private Action resetScreenComplete;
        private CrusadersGame.User.UserResetHandler.ResetInfo resetInfo;
        private ObjectiveDef objectiveDef;

        public SoftResetScreen(Game parentGame, ScreenController screenController)
        {
            GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>("resetUI", true, true);

            //Create background
            background = new Drawable("ResetDialog_Background");

			// set up the reset panel
			resetPanel = new ResetButtonPanel();

			// set up the rewards panel
			rewardsPanel = new ResetRewardsPanel();

            //Store references
            this.screenController = screenController;
            this.parentGame = parentGame;

            //Draw background
            addChild(background);
        }

        public override void Show()
        {
            DialogManager.Instance.HideAllActiveDialogs();

            Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);

            base.Show();
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
        }

        /// <summary>
        /// Start must run before ShowRewards, because ShowRewards reads the resetInfo and
        /// objectiveDef stored here.
        /// </summary>
        public void Start(UserResetHandler.ResetInfo resetInfo, Action resetScreenComplete)
        {
            //Hide rewards until the world has been destroyed
            removeChild(rewardsPanel);

            this.resetInfo = resetInfo;
            this.objectiveDef = resetInfo.ObjectiveBeforeReset;
            this.resetScreenComplete = resetScreenComplete;
            
            resetPanel.Show(this);
            resetPanel.OnWorldDestroyed = ShowRewards;
        }

        public void ShowRewards()
        {
            rewardsPanel.Show(resetInfo, objectiveDef, this);
            rewardsPanel.OnClose = CloseClicked;
        }

        /// <summary>
        /// The completion callback runs before Hide and is skipped when Start was given null.
        /// </summary>
        private void CloseClicked()
        {
            //Resetting
            if (resetScreenComplete != null) resetScreenComplete();

            //Hide
            Hide();
        }

        public override void Resize(int width, int height)
        {
            base.Resize(width, height);

            //Conform background size to screen size
            background.ScaleX = 1;
            background.ScaleY = 1;

            // The larger ratio covers both dimensions. For example, ratios of 1.25 and 0.9375 give
            // a scale of 1.25, which becomes 1.275 after the 1.02 factor.
            float scale = Math.Max(width / background.Width, height / background.Height);

            background.ScaleX = scale * 1.02f;
            background.ScaleY = scale * 1.02f;

            //Layout setup screen
            resetPanel.Layout(width, height);
            rewardsPanel.Layout(width, height);
        }
    }
}
