/*
 * Draws one campaign as a brown box whose size Init sets. It keeps a pool of objective buttons
 * that Init reuses across calls, adding buttons only when a campaign has more objectives than any
 * shown before. Each button's click goes through Selected to the ObjectiveSelected callback set by
 * the owner. Update must be called each frame for the event countdown to tick; it rewrites the
 * time text about once a second from the user's special event data.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    /// <summary>
    /// One campaign in the campaign select: its name and description and a button for each of
    /// its objectives (completed ones marked). Choosing an objective hands it to
    /// ObjectiveSelected. An event campaign also shows the time its event has left.
    /// </summary>
    public class CampaignBox : Drawable
    {
        /// <summary>
        /// Set by the owner; while it is null, objective clicks do nothing.
        /// </summary>
        public Action<ObjectiveDef> ObjectiveSelected;

        private Drawable background = new Drawable("UI_BrownTextBackgroundBox");
        private Drawable nameText = new Drawable();
        private Drawable descText = new Drawable();
        private Drawable timeText = new Drawable();
        private List<DrawableButton> objectiveButtons = new List<DrawableButton>();
        private CampaignDef campaign;
        /// <summary>
        /// Seconds since the time text was last rewritten.
        /// </summary>
        private float timeSinceUpdate;

        public CampaignBox()
        {
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);

            nameText.Tint = Color.yellow;
            nameText.X = 15;
            nameText.Y = 10;
            addChild(nameText);

            descText.X = 15;
            descText.Y = 45;
            addChild(descText);

            addChild(timeText);
        }

        public void Init(CampaignDef campaign, int width, int height, bool mobile)
        {
            this.campaign = campaign;

            background.Width = width;
            background.Height = height;

            nameText.SetText(campaign.Name, mobile ? "Grobold26" : "Grobold22", "left", 1f);
            descText.TextAreaWidth = width - 30;
            descText.SetText(campaign.Description, mobile ? "Grobold16" : "Verdana12", "left", 1f);

            // Detaches every pooled button first. A campaign with fewer objectives than the last
            // one then leaves the extra buttons off screen while they stay in the pool.
            foreach (DrawableButton button in objectiveButtons)
            {
                button.RemoveFromParent();
            }

            float x = 15;
            // Buttons sit in one row from x 15, each step being the button width plus 10: mobile
            // gives 15, 195, 375 and desktop gives 15, 155, 295.
            float buttonWidth = mobile ? 170 : 130;
            for (int i = 0; i < campaign.Objectives.Count; i++)
            {
                if (objectiveButtons.Count < i + 1)
                {
                    DrawableButton newButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
                    newButton.MatchTextSize = false;
                    objectiveButtons.Add(newButton);
                }
                DrawableButton button = objectiveButtons[i];
                ObjectiveDef objective = campaign.Objectives[i];
                button.SetWidth((int)buttonWidth);
                button.SetButtonText(objective.LocalComplete ? objective.Name + " \u2713" : objective.Name, "Grobold14", "left", 1f);
                // objective is declared inside the loop body, so each lambda keeps its own
                // objective rather than the last one.
                button.OnClick = () => Selected(objective);
                button.X = x;
                // Anchors the row of buttons 10 above the box's bottom edge.
                button.Y = height - button.Height - 10;
                addChild(button);
                x += buttonWidth + 10;
            }

            // The time text sits 200 in from the right edge, at the top of the box.
            timeText.X = width - 200;
            timeText.Y = 10;
            UpdateTimeLeft();
        }

        public void Update(float timeElapsed)
        {
            timeSinceUpdate += timeElapsed;
            // The timer resets to 0 rather than subtracting 1, so leftover time is dropped: with
            // 0.4 s frames the text refreshes at 1.2 s and the next count starts from 0.
            if (timeSinceUpdate >= 1)
            {
                timeSinceUpdate = 0;
                UpdateTimeLeft();
            }
        }

        private void UpdateTimeLeft()
        {
            // A campaign with no EventID is not an event campaign and shows no time.
            if (campaign == null || campaign.EventID == null)
            {
                timeText.Visible = false;
                return;
            }

            SpecialEvent.SpecialEventHandler handler = User.UserData.Instance.SpecialEvents.GetEvent((int)campaign.EventID);
            // The time is hidden when the user has no handler for this event.
            timeText.Visible = handler != null;
            if (handler != null)
            {
                // A negative time left is shown as 0, so an ended event reads as zero rather than
                // a negative time.
                timeText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("ends_in_text").Replace("$(time)", Utils.FormatTime(handler.TimeLeft > 0 ? handler.TimeLeft : 0)), "Grobold16", "left", 1f);
            }
        }

        private void Selected(ObjectiveDef objective)
        {
            if (ObjectiveSelected != null)
            {
                ObjectiveSelected(objective);
            }
        }
    }
}
