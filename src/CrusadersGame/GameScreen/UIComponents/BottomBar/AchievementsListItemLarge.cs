/*
 * Reuses the base tile with a wider nine-sliced background and adds name, description and progress
 * text. Init sets the three texts before calling the base Init. The base Init ends with Layout,
 * which runs this class's override, so text heights are known when placed and unlocked is current
 * for the tint. The text fields take no mouse events.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    /// <summary>
    /// The wider achievement row of the mobile panel, which also spells out the name, the
    /// description and the progress beside the icon.
    /// </summary>
    public class AchievementsListItemLarge : AchievementsListItem
    {
        private Drawable nameText = new Drawable();
        private Drawable descriptionText = new Drawable();
        private Drawable progressText = new Drawable();

        public AchievementsListItemLarge()
        {
            background.LoadFromGraphicName("UIPhone_HeroBench_HeroBackground");
            background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
            background.Width = 440;
            background.Height = 124;
            addChild(nameText);
            addChild(descriptionText);
            addChild(progressText);
            nameText.MouseEnabled = false;
            descriptionText.MouseEnabled = false;
            progressText.MouseEnabled = false;
        }

        public override void Init(AchievementDef def, CrusadersGameController controller, HashSet<AchievementDef> recentlyUnlockedAchievements)
        {
            nameText.SetText(def.Name, "Grobold18", "left", 1f);
            descriptionText.SetText(def.Description, "Grobold14", "left", 1f);
            double value = controller.UserData.AchievementHandler.GetUserAchievementValue(def.ID);
            // Progress is capped at the requirement, so a value of 150 against 100 shows 100/100.
            progressText.SetText(Utils.FormatBigNumber(System.Math.Min(value, def.RequiredAchievementValue)) + "/" +
                Utils.FormatBigNumber(def.RequiredAchievementValue), "Grobold14", "left", 1f);
            // Called last because it ends with Layout, which needs the texts already set.
            base.Init(def, controller, recentlyUnlockedAchievements);
        }

        public override void Layout()
        {
            icon.X = 10;
            icon.Y = (background.Height - icon.MaxHeight) / 2;
            nameText.X = icon.X + icon.MaxWidth + 10;
            nameText.Y = 10;
            // The description wraps within the space from the name's left edge to 10 pixels short
            // of the background's right edge.
            descriptionText.TextAreaWidth = background.Width - nameText.X - 10;
            descriptionText.X = nameText.X;
            descriptionText.Y = nameText.Y + nameText.TextHeight + 4;
            progressText.X = nameText.X;
            // Pinned 10 pixels above the bottom, whatever the description's height.
            progressText.Y = background.Height - progressText.TextHeight - 10;
            progressText.Tint = unlocked ? Color.yellow : Color.white;
            // Unlike the base tile, the star sits fully inside the right edge.
            starItem.X = background.Width - starItem.Width;
            starItem.Y = 0;
        }
    }
}
