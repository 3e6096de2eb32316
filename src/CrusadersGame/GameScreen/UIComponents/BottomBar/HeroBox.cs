/*
 * Lays out the hero card's parts at fixed offsets from its top-left corner. The portrait sits at
 * the top left. The health bar, mission band and level-up flare are placed against the portrait,
 * and the name, level and DPS text are stacked in a column to its right. Gear boxes run along the
 * bottom, and the level-up button goes on the right edge.
 */
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    /// <summary>
    /// The standard 315 by 87 hero card of the bottom bar: portrait and health bar on the left,
    /// name, level and damage beside them, upgrades and equipment along the bottom, and the
    /// level-up button on the right.
    /// </summary>
    public class HeroBox : HeroBoxBase
    {
        public HeroBox(HeroPanel heroPanel) : base(heroPanel)
        {
        }

        public override void Layout()
        {
            // The placements below come after base.Layout, so they win over any position the base
            // sets for the same parts.
            base.Layout();

            heroPortrait.X = 5;
            heroPortrait.Y = 5;
            healthBar.X = heroPortrait.X;
            healthBar.Y = heroPortrait.Y + portraitHeight + 6;
            // Centred on the portrait's width, not the bar's. For example, with a portrait 80 wide
            // and text 30 wide, x = 5 + 25 = 30.
            healthBarText.X = healthBar.X + (heroPortrait.Width - healthBarText.TextWidth) / 2f;
            healthBarText.Y = healthBar.Y - 4;

            missionDetails.X = heroPortrait.X + (portraitWidth - missionDetails.Width) / 2;
            missionDetails.Y = heroPortrait.Y + (portraitHeight - missionDetails.Height) / 2;
            levelUpFlare.X = heroPortrait.X;
            levelUpFlare.Y = heroPortrait.Y;

            nameText.X = heroPortrait.X + portraitWidth + 8;
            nameText.Y = 5;
            heroLvlText.X = nameText.X;
            heroLvlText.Y = nameText.Y + nameText.TextHeight + 2;
            heroDPSText.X = nameText.X;
            heroDPSText.Y = heroLvlText.Y + heroLvlText.TextHeight + 2;

            // Upgrades run along the bottom from the text column; equipment follows them.
            float x = nameText.X;
            foreach (HeroUpgradeBox upgradeBox in heroUpgradeBoxes)
            {
                upgradeBox.X = x;
                // Every box's bottom edge sits 5 above the background's, so boxes of different
                // heights stay bottom-aligned.
                upgradeBox.Y = background.Height - upgradeBox.Height - 5;
                x += upgradeBox.Width + 2;
            }
            foreach (HeroEquipmentBox equipmentBox in heroEquipmentBoxes)
            {
                equipmentBox.X = x;
                equipmentBox.Y = background.Height - equipmentBox.Height - 5;
                x += equipmentBox.Width + 2;
            }

            levelUpButton.X = background.Width - levelUpButton.Width - 5;
            levelUpButton.Y = 5;
            levelUpButtonRect = levelUpButton.background.getBounds(false);
            // These offsets use only the button rect's width, with no levelUpButton.X added,
            // unlike locked below.
            levelUpText.X = (levelUpButtonRect.width - levelUpText.TextWidth) * 0.5f;
            levelUpText.Y = 5;
            // Cost text and coin are centred as one group. For example, width 100, text 40, coin
            // 16 and padding 4 give x = (100 - 60) / 2 = 20.
            levelUpCostText.X = (levelUpButtonRect.width - levelUpCostText.TextWidth - levelUpCoinWidth - levelUpCoinPadding) * 0.5f;
            levelUpCostText.Y = levelUpText.Y + levelUpText.TextHeight + 2;
            levelUpCoin.X = levelUpCostText.X + levelUpCostText.TextWidth + levelUpCoinPadding + levelUpCoin.Width * 0.5f;
            levelUpCoin.Y = levelUpCostText.Y + levelUpCostText.TextHeight * 0.5f;
            locked.X = levelUpButton.X + (levelUpButtonRect.width - locked.Width) / 2f;
            locked.Y = levelUpButton.Y + (levelUpButtonRect.height - locked.Height) / 2f;
        }
    }
}
