/*
 * Draws one objective reward as an icon with a label to its right and an optional disclaimer line
 * beneath. Init fills these according to the reward type, and GetWidth reports where the label
 * ends, so callers can space several items.
 */
using System;
using Engine.Display;
using CrusadersGame.Defs;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    public class ObjectiveRewardItem : Drawable
    {
        private UniformScaledGraphic icon = new UniformScaledGraphic(60, 60);
        private Drawable rewardText = new Drawable();
        private Drawable rewardDisclaimer = new Drawable();

        public ObjectiveRewardItem()
        {
            addChild(icon);
            addChild(rewardText);
            addChild(rewardDisclaimer);
        }

        public void Init(ObjectiveDef.RewardsData rewardData)
        {
            rewardText.TextAreaHeight = 40;
            rewardText.TextAreaWidth = 110;

            // Reward types without a case leave the icon and label as they were before.
            switch (rewardData.RewardType)
            {
                case ObjectiveDef.RewardType.Chest:
                    rewardText.SetText("x" + rewardData.Amount, "Grobold20", "left");

                    // A preview graphic takes precedence over the first chest's graphic; with
                    // neither, the icon is left unchanged.
                    if (rewardData.PreviewGraphicID != null)
                    {
                        icon.SetGraphicByID((int)rewardData.PreviewGraphicID);
                    }
                    else if (rewardData.ChestIDs.Count > 0)
                    {
                        ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(rewardData.ChestIDs[0]);
                        icon.SetGraphicByID(chestDef.GraphicID);
                    }
                    break;

                case ObjectiveDef.RewardType.Crusader:
                    HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(rewardData.CrusaderID);

                    rewardText.SetText(heroDef.Name, "Grobold16", "center");
                    icon.SetGraphicByID(heroDef.Graphic);
                    // The hero graphic's sequence is changed directly on Contents, and
                    // ContentsUpdated is then called on the scaled icon.
                    icon.Contents.SetSequence(1, 0);
                    icon.ContentsUpdated();
                    break;

                case ObjectiveDef.RewardType.RedRubies:
                    icon.SetGraphicByName("Icon_RedRuby");
                    rewardText.SetText("x" + rewardData.Amount, "Grobold20", "left");
                    break;

                case ObjectiveDef.RewardType.Custom:
                    icon.SetGraphicByID(rewardData.GraphicID);
                    rewardText.SetText(rewardData.Name, "Verdana12", "left");
                    break;
            }
            // The label sits 5 pixels right of the 60-pixel icon; multi-line labels move up 12,
            // from Y 11 to -1.
            rewardText.X = 65;
            rewardText.Y = 11;
            if (rewardText.NumTextLines > 1)
            {
                rewardText.Y -= 12;
            }

            // The disclaimer area is 200 wide and starts 35 left of the item, below the icon.
            rewardDisclaimer.TextAreaWidth = 200;
            rewardDisclaimer.X = -35;
            rewardDisclaimer.Y = 60;
            if (rewardData.Description != String.Empty)
            {
                rewardDisclaimer.SetText(rewardData.Description, "Verdana9", "center");
                if (rewardDisclaimer.NumTextLines > 1)
                {
                    rewardDisclaimer.Y -= 12;
                }
            }
            else
            {
                // An empty description still resets the text, which clears a disclaimer left from
                // an earlier Init.
                rewardDisclaimer.SetText(String.Empty, "Verdana12", "left");
            }
        }

        public int GetWidth()
        {
            // Measured from the item's left edge to the right end of the label's text.
            return (int)(rewardText.X + rewardText.TextWidth);
        }
    }
}
