/*
 * Shows one achievement tile whose unlocked state, grey icon and recent star are set by Init.
 * Items are reused: Init may run again with another def and ends by calling the virtual Layout, so
 * subclasses place their own parts with the new data. Remove closes the tooltip and star before
 * the item leaves the pane. Hovering the background fills the shared tooltip data from def on each
 * enter.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    /// <summary>
    /// One achievement in the achievements panel: its icon, greyed until unlocked, with a star
    /// when it was unlocked recently. Hovering shows its name, description, progress and reward.
    /// </summary>
    public class AchievementsListItem : Drawable
    {
        protected Drawable background = new Drawable("EquipmentBox");
        protected UniformScaledGraphic icon = new UniformScaledGraphic(64, 64, 1f);
        protected StarItem starItem = new StarItem(false);
        protected AchievementDef def;
        protected CrusadersGameController controller;
        /// <summary>
        /// Also read by subclass layouts, such as the progress tint in the large row.
        /// </summary>
        protected bool unlocked;
        private ToolTipData toolTipData;

        public AchievementsListItem()
        {
            addChild(background);
            addChild(icon);
            icon.MouseEnabled = false;
            background.Events.MouseEnter += ShowToolTip;
            background.Events.MouseExit += HideToolTip;
        }

        public AchievementDef Def
        {
            get { return def; }
        }

        public virtual void Init(AchievementDef def, CrusadersGameController controller, HashSet<AchievementDef> recentlyUnlockedAchievements)
        {
            this.def = def;
            this.controller = controller;
            // Made on the first Init only, since it needs the controller; later Inits keep using
            // it.
            if (toolTipData == null)
            {
                toolTipData = new ToolTipData(controller);
            }
            unlocked = controller.UserData.AchievementHandler.IsAchievementUnlocked(def.ID);

            icon.SetGraphicByID(def.Graphic);
            icon.Contents.GetSprite().Greyscale = !unlocked;

            // Hidden first so a reused item does not keep the previous achievement's star; a null
            // set shows none.
            starItem.Hide();
            if (recentlyUnlockedAchievements != null && recentlyUnlockedAchievements.Contains(def))
            {
                starItem.Show(this);
            }
            // Runs last, after unlocked is set, because overrides such as the large row's tint
            // depend on it.
            Layout();
        }

        public virtual void Layout()
        {
            icon.X = (background.Width - icon.MaxWidth) / 2;
            icon.Y = (background.Height - icon.MaxHeight) / 2;
            // The star overhangs the right edge by half its width, e.g. a 100 wide background and
            // 30 wide star give X 85.
            starItem.X = background.Width - starItem.Width / 2;
            starItem.Y = 0;
        }

        /// <summary>
        /// Called as the item goes back to the pool: closes its tooltip and takes it off the pane.
        /// </summary>
        public void Remove()
        {
            // The handler ignores its sender, so null is passed.
            HideToolTip(null);
            starItem.Hide();
            RemoveFromParent();
        }

        private void ShowToolTip(Drawable e)
        {
            toolTipData.BuildFrom(def);
            // The tooltip is anchored at the horizontal middle of the background, level with the
            // item's top on screen.
            GameDialogs.Instance.ShowColoredToolTip(toolTipData, ScreenX + (int)(background.Width / 2), ScreenY);
        }

        private void HideToolTip(Drawable e)
        {
            GameDialogs.Instance.HideColoredToolTip();
        }
    }
}
