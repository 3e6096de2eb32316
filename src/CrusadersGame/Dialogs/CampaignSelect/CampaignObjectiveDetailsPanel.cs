/*
 * Builds one objective's details as a single 360‑wide column. The constructor creates the texts
 * and the button once. Each Init call refills the texts, rebuilds the reward rows and stacks
 * everything down a running y, then sizes the background to the final y. The warning and Start
 * button are detached on every Init and re-added only when needed, so an earlier call's choice
 * never lingers. Start clicks reach the owner only through OnStart.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// One objective: its name, description, requirements and rewards, with a Start button
    /// unless it is the objective being played. A warning says when starting it would abandon
    /// the current one.
    /// </summary>
    public class CampaignObjectiveDetailsPanel : Drawable
    {
        /// <summary>
        /// Text areas are 340 wide at x 10, which leaves a 10 px margin on each side of this width.
        /// </summary>
        public static readonly int PanelWidth = 360;

        /// <summary>
        /// May stay null; StartClicked checks it before calling.
        /// </summary>
        public Action OnStart;

        private Drawable background = new Drawable("UI_BrownTextBackgroundBox");
        private Drawable nameText = new Drawable();
        private Drawable descText = new Drawable();
        private Drawable requirementsText = new Drawable();
        private Drawable warningText = new Drawable();
        private DrawableButton startButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        /// <summary>
        /// Holds the rows added by the last Init, so the next Init can take exactly those off.
        /// </summary>
        private List<ObjectiveRewardItem> rewardItems = new List<ObjectiveRewardItem>();

        public CampaignObjectiveDetailsPanel()
        {
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);

            nameText.Tint = Color.yellow;
            nameText.TextAreaWidth = PanelWidth - 20;
            nameText.X = 10;
            nameText.Y = 10;
            addChild(nameText);

            descText.TextAreaWidth = PanelWidth - 20;
            descText.X = 10;
            addChild(descText);

            requirementsText.TextAreaWidth = PanelWidth - 20;
            requirementsText.X = 10;
            addChild(requirementsText);

            warningText.Tint = Color.red;
            warningText.TextAreaWidth = PanelWidth - 20;
            warningText.X = 10;
            // The warning text is set once here; each Init only changes its position and whether
            // it is attached.
            warningText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_objective_details_abandon_warning"), "Grobold14", "center", 1f);

            // With MatchTextSize off, the button stays 160 wide whatever its text, so the centring
            // in Init gives x = (360 - 160) / 2 = 100.
            startButton.MatchTextSize = false;
            startButton.SetWidth(160);
            startButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_objective_details_start_button"), "Grobold20", "left", 1f);
            startButton.OnClick = StartClicked;
        }

        /// <summary>
        /// isCurrentObjective hides the Start button; showObjectiveAlreadyActiveWarning adds the
        /// abandon warning above it.
        /// </summary>
        public void Init(ObjectiveDef def, bool fromTopBar, bool mobile, bool isCurrentObjective, bool showObjectiveAlreadyActiveWarning = false)
        {
            // Mobile uses larger fonts, which makes the texts taller and pushes everything below
            // them down.
            string font = mobile ? "Grobold20" : "Grobold16";
            nameText.SetText(def.Name, mobile ? "Grobold26" : "Grobold22", "center", 1f);
            descText.SetText(def.Description, font, "center", 1f);
            // A null RequirementsText becomes empty, and the 10 px gap after it is still added.
            requirementsText.SetText(def.RequirementsText ?? string.Empty, font, "center", 1f);

            // Each Y is derived from the TextHeight of the text above it, so all SetText calls
            // must come first.
            descText.Y = nameText.Y + nameText.TextHeight + 10;
            requirementsText.Y = descText.Y + descText.TextHeight + 10;

            // Without this, rows from a previously shown objective would stay under the new ones.
            foreach (ObjectiveRewardItem item in rewardItems)
            {
                item.RemoveFromParent();
            }
            rewardItems.Clear();

            float y = requirementsText.Y + requirementsText.TextHeight + 15;
            // Each reward takes 75 px. Three rewards starting at y = 200 sit at 200, 275 and 350,
            // and leave y = 425. With no rewards, y is unchanged.
            foreach (ObjectiveDef.RewardsData reward in def.Rewards)
            {
                ObjectiveRewardItem item = new ObjectiveRewardItem();
                item.Init(reward);
                item.X = 20;
                item.Y = y;
                addChild(item);
                rewardItems.Add(item);
                y += 75;
            }

            // Both are detached unconditionally, so the current objective shows neither of them.
            warningText.RemoveFromParent();
            startButton.RemoveFromParent();
            if (!isCurrentObjective)
            {
                if (showObjectiveAlreadyActiveWarning)
                {
                    warningText.Y = y;
                    addChild(warningText);
                    y += warningText.TextHeight + 10;
                }
                startButton.X = (PanelWidth - startButton.Width) / 2;
                startButton.Y = y;
                addChild(startButton);
                y += startButton.Height + 10;
            }

            // The background height is the final y plus a 10 px bottom margin.
            background.Width = PanelWidth;
            background.Height = y + 10;
        }

        /// <summary>
        /// Reward icons are masked elements: a tooltip that covers the panel hides them while it
        /// is shown.
        /// </summary>
        public void HideMaskedElements()
        {
            foreach (ObjectiveRewardItem item in rewardItems)
            {
                item.Visible = false;
            }
        }

        public void ShowMaskedElements()
        {
            foreach (ObjectiveRewardItem item in rewardItems)
            {
                item.Visible = true;
            }
        }

        private void StartClicked()
        {
            if (OnStart != null)
            {
                OnStart();
            }
        }
    }
}
