/*
 * Keeps a pool of CampaignBox children that Init reuses across calls. Each box is wired once to
 * BoxObjectiveSelected, so a choice in any box reaches the list's own ObjectiveSelected. Init
 * builds the boxes at the stored width; Layout re-runs each box's Init only when the width
 * changes, then stacks the boxes.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// The campaigns of the campaign select, one CampaignBox each, stacked downward. An
    /// objective chosen in any box is handed on to ObjectiveSelected.
    /// </summary>
    public class CampaignBoxList : Drawable
    {
        public static readonly int BoxHeight = 150;
        public static readonly int BoxSpacing = 10;

        public Action<ObjectiveDef> ObjectiveSelected;

        private List<CampaignBox> boxes = new List<CampaignBox>();
        private List<CampaignDef> campaigns = new List<CampaignDef>();
        private CampaignSelectDialog parentDialog;
        /// <summary>
        /// The width boxes are built at, until Layout passes a different one.
        /// </summary>
        private int width = 565;

        public void Init(List<CampaignDef> campaigns, CampaignSelectDialog parentDialog)
        {
            this.campaigns = campaigns;
            this.parentDialog = parentDialog;

            // Detaches all pooled boxes, so boxes beyond the new campaign count stay off screen
            // while remaining in the pool.
            foreach (CampaignBox box in boxes)
            {
                box.RemoveFromParent();
            }

            for (int i = 0; i < campaigns.Count; i++)
            {
                if (boxes.Count < i + 1)
                {
                    CampaignBox newBox = new CampaignBox();
                    newBox.ObjectiveSelected = BoxObjectiveSelected;
                    boxes.Add(newBox);
                }
                boxes[i].Init(campaigns[i], width, BoxHeight, GameScreen.UISettings.MobileCampaignWindow);
                addChild(boxes[i]);
            }
        }

        public void Layout(int width, int height)
        {
            // A new width means new button and text sizes, so the boxes are rebuilt only then and
            // not on every layout.
            if (width != this.width)
            {
                this.width = width;
                for (int i = 0; i < campaigns.Count; i++)
                {
                    boxes[i].Init(campaigns[i], width, BoxHeight, GameScreen.UISettings.MobileCampaignWindow);
                }
            }

            for (int i = 0; i < campaigns.Count; i++)
            {
                boxes[i].X = 0;
                // Each box takes 150 + 10 = 160 of height, so box i sits at y 160 * i: the third
                // box is at 320.
                boxes[i].Y = i * (BoxHeight + BoxSpacing);
            }
        }

        public void Show()
        {
            Visible = true;
        }

        public void Hide()
        {
            Visible = false;
        }

        private void BoxObjectiveSelected(ObjectiveDef objective)
        {
            if (ObjectiveSelected != null)
            {
                ObjectiveSelected(objective);
            }
        }
    }
}
