/*
 * Builds a full-screen campaign selection dialog. Show stores the objective status list, the close
 * callback and the close permission, then UpdateDisplay splits the campaigns that pass their
 * requirements into one event campaign box and a regular campaign list, refreshes the idol count
 * and lays everything out. Picking an objective in either list calls ShowObjective, which records
 * it and either opens a mobile popout or fills the inline details panel. The details panel's start
 * action runs StartObjectiveClicked, which checks the event token cost and then either selects the
 * objective directly or asks the user to confirm abandoning the active one first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;

namespace CrusadersGame.Dialogs.CampaignSelect
{
    public class CampaignSelectDialog : Dialog
    {
        /// <summary>
        /// Set on every Show and invoked by CloseClicked before the dialog hides.
        /// </summary>
        protected Action callbackFunction;

        /// <summary>
        /// The last campaign with an EventID that passed its requirements in UpdateDisplay; while
        /// null, eventCampaignBox is neither a child nor updated.
        /// </summary>
        private CampaignDef eventCampaign = null;

        protected Drawable background = new Drawable("UI_GeneralBox");
        /// <summary>
        /// Only English uses the title graphic; other languages get an empty Drawable that the
        /// constructor fills with localized text.
        /// </summary>
        protected Drawable title = (Engine.Core.GameSettings.LanguageID == (int)Engine.Core.Language.English) ? new Drawable("UIPhone_CampaignObjectivesTitle") : new Drawable();
        protected DrawableButton close = new DrawableButton("UI_CloseButton", String.Empty);

        /// <summary>
        /// The user's active objective, refreshed by UpdateDisplay; when it is non-null, starting a
        /// different objective goes through abandon confirmation.
        /// </summary>
        protected ObjectiveDef currentObjective = null;

        protected Drawable idolBox = new Drawable("UI_BrownTextBackgroundBox");
        protected UniformScaledGraphic idolIcon = new UniformScaledGraphic("Icon_Idol_Monkey", 60, 60);
        protected Drawable idolText = new Drawable();
        /// <summary>
        /// Groups the box, icon and text so that Layout can position all three with a single X/Y.
        /// </summary>
        protected Drawable idolBoxHolder = new Drawable();

        protected Drawable descriptionText = new Drawable();

        protected UserData userData = null;

        protected CampaignBoxList campaignList = new CampaignBoxList();
        protected List<UserObjectiveHandler.ObjectiveStatusData> objectiveStatus;
        protected CampaignObjectiveDetailsPanel objectiveDetails = new CampaignObjectiveDetailsPanel();
        protected CampaignBox eventCampaignBox = new CampaignBox();

        /// <summary>
        /// Reset to true by Show and set to false when a mobile objective popout opens.
        /// </summary>
        public bool scrollerEnabled = true;

        /// <summary>
        /// UpdateDisplay adds the close button only when this is true.
        /// </summary>
        protected bool allowClose = false;

        /// <summary>
        /// Recomputed in Layout: 565 on desktop, 745 in the mobile campaign window.
        /// </summary>
        protected int campaignListWidth = 0;
        /// <summary>
        /// The objective last passed to ShowObjective; StartObjectiveClicked and the abandon
        /// callback read it, so ShowObjective has to run before a start.
        /// </summary>
        private ObjectiveDef selectedObjective = null;

        public CampaignSelectDialog(Drawable parentClip)
            : base(parentClip)
        {
            if (Engine.Core.GameSettings.LanguageID != (int)Engine.Core.Language.English)
            {
                title.Tint = Color.yellow;
                title.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_title"), "Grobold36", "left");
            }

            name = "Campaign Select Dialog";

            background.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);

            idolBox.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
            idolBox.Width = 200;
            idolBox.Height = 82;

            idolText.TextAreaHeight = 60;
            idolText.TextAreaWidth = 120;
            idolText.Y = 10;

            idolIcon.X = 10;
            idolIcon.Y = 10;

            idolBoxHolder.addChild(idolBox);
            idolBoxHolder.addChild(idolIcon);
            idolBoxHolder.addChild(idolText);

            // UpdateDisplay overwrites this text with the user's actual idol total.
            idolText.SetText("xXXX\nIdols", "Grobold22", "center");
            
            addChild(background);
            addChild(title);
            addChild(close);
            addChild(campaignList);
            addChild(descriptionText);
            addChild(idolBoxHolder);

            // The inline details panel is used on desktop only; the mobile window shows objectives
            // in a popout instead.
            if (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow)
            {
                addChild(objectiveDetails);
            }

            string desc = CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_desc");

            // The description area is 500 wide on desktop and 550 on mobile.
            descriptionText.TextAreaWidth = 500 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 50);
            descriptionText.TextAreaHeight = 50;
            descriptionText.SetText(desc, !CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? "Verdana11" : "Verdana18", "center");

            close.OnClick += CloseClicked;

            // Both the regular list and the event box send their selections to ShowObjective, and
            // the panel's start action leads to StartObjectiveClicked.
            campaignList.ObjectiveSelected = ShowObjective;
            eventCampaignBox.ObjectiveSelected = ShowObjective;
            objectiveDetails.OnStart = StartObjectiveClicked;
        }

        /// <summary>
        /// Passed to the mobile popout as the click position when an objective is shown.
        /// </summary>
        public int clickX;
        public int clickY;

        public void StartObjectiveClicked()
        {
            // Event objectives cost event tokens: with a cost of 3 and a token count of 2, the
            // message box appears and nothing is selected.
            if (selectedObjective.EventID != null)
            {
                var eventHandler = UserData.Instance.SpecialEvents.GetEvent((int)selectedObjective.EventID);

                if ((int)selectedObjective.EventTokenCost > eventHandler.EventToken.UserCount)
                {
                    GameDialogs.Instance.ShowPrettyMessageBox("You do not have enough " + eventHandler.EventToken.NamePlural + " to start this objective.", "Aww", "Shucks", null, null);
                    return;
                }
            }

            // With no active objective, the selection happens immediately, and this dialog and any
            // mobile popout are hidden without waiting for the callback.
            if (currentObjective == null)
            {
                userData.ObjectiveHandler.SelectObjective(selectedObjective.CampaignDef, selectedObjective, delegate(bool success)
                {
                    userData.ResetHandler.NewObjectiveSelected();
                });

                Hide();
                if (activeMobileObjectiveDialog != null)
                {
                    activeMobileObjectiveDialog.Hide();
                    activeMobileObjectiveDialog = null;
                }
            }
            else
            {
                // The delegate reads the selectedObjective field when the confirmation returns,
                // not at the time the confirmation is shown.
                GameDialogs.Instance.ShowAbandonCampaignDialog(delegate(bool confirmed)
                {
                    AbandonObjectiveConfirmed(confirmed, selectedObjective);
                });
            }
        }

        /// <summary>
        /// A declined confirmation leaves everything as it was; a confirmed one abandons toward the
        /// target objective and closes this dialog and any mobile popout.
        /// </summary>
        public void AbandonObjectiveConfirmed(bool confirmed, ObjectiveDef toObjectiveDef)
        {
            if (confirmed)
            {
                UserData.Instance.ResetHandler.AbandonObjective(toObjectiveDef);
                Hide();

                if (activeMobileObjectiveDialog != null)
                {
                    activeMobileObjectiveDialog.Hide();
                    activeMobileObjectiveDialog = null;
                }
            }
        }

        public void CloseClicked()
        {
            if (callbackFunction != null)
            {
                callbackFunction();
            }

            Hide();
        }

        /// <summary>
        /// The campaign list is hidden before the base dialog hide runs.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            campaignList.Hide();

            base.Hide(instant);
        }

        /// <summary>
        /// The fields are stored before UpdateDisplay because it reads objectiveStatus and
        /// allowClose; afterwards the dialog is attached, shown and registered for per-frame
        /// updates.
        /// </summary>
        public virtual void Show(List<UserObjectiveHandler.ObjectiveStatusData> objectiveStatus, Action callbackFunction, bool allowClose = false)
        {
            scrollerEnabled = true;
            userData = UserData.Instance;

            this.callbackFunction = callbackFunction;
            this.allowClose = allowClose;
            this.objectiveStatus = objectiveStatus;


            UpdateDisplay();

            Active = true;
            parentClip.addChild(this);

            campaignList.Show();

            ShowDialog(null);
            DialogManager.Instance.AddDialogToUpdate(this);
        }

        public virtual void UpdateDisplay()
        {
            List<CampaignDef> campaignDefs = CrusadersGameDataSet.Instance.CampaignDefines,
                newCampaignDefines = new List<CampaignDef>();


            // The event box is cleared on every refresh so that an event campaign from an earlier
            // Show does not remain.
            removeChild(eventCampaignBox);
            eventCampaign = null;

            for (int i = 0; i < campaignDefs.Count; i++)
            {
                // Every campaign receives the status data, including campaigns that then fail
                // their requirements.
                campaignDefs[i].SetObjectiveCompleteness(objectiveStatus);

                if (campaignDefs[i].CheckRequirements())
                {
                    // If several eligible campaigns have an EventID, the last one in the list
                    // becomes the event campaign.
                    if (campaignDefs[i].EventID != null)
                    {
                        eventCampaign = campaignDefs[i];
                    }
                    else
                    {
                        newCampaignDefines.Add(campaignDefs[i]);
                    }
                }
            }

            if (eventCampaign != null)
            {
                addChild(eventCampaignBox);
                // The box is 555 wide and 115 high on desktop, and 735 wide and 170 high on
                // mobile, which is 10 narrower than the campaign list.
                eventCampaignBox.Init
                (
                    eventCampaign,
                    565 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 180) - 10,
                    115 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 55),
                    CrusadersGame.GameScreen.UISettings.MobileCampaignWindow
                );
            }

            campaignList.Init(newCampaignDefines, this);

            idolText.SetText("x" + Utils.FormatNumber(userData.TotalResetCurrency) + "\nIdols", "Grobold22", "center", 0.8F);

            currentObjective = userData.ActiveCampaignData.CurrentObjective;
            if (currentObjective != null)
            {
				// The panel is initialised with the active objective even on mobile, where it is
				// not a child.
				objectiveDetails.Init(currentObjective, false, UISettings.MobileCampaignWindow, true);
            }

            // The button is removed and then re-added conditionally, so repeated Show calls never
            // add it twice and a changed allowClose takes effect.
            removeChild(close);

            if (allowClose)
            {
                addChild(close);
            }


            int width = GameSettings.ScreenWidth;
            int height = GameSettings.ScreenHeight;

            Layout(width, height);
        }

        public override void ResolutionChanged(int width, int height)
        {
            base.ResolutionChanged(width, height);

            Layout(width, height);
        }

        public virtual void Layout(int width, int height)
        {
            // With width equal to ScreenWidth, as UpdateDisplay passes, X works out to 0; for
            // example, 512 - 1024/2 = 0.
            int screenWidth = GameSettings.ScreenWidth / 2;
            int screenHeight = GameSettings.ScreenHeight / 2;

            X = (screenWidth - width / 2);
            Y = (screenHeight - height / 2);
            DialogWidth = width;
            DialogHeight = height;

            // Places the close button one and a half button widths in from the right edge and half
            // a button height down from the top.
            close.X = DialogWidth - ((close.Width * 3) / 2);
            close.Y = (close.Height / 2);
            background.Width = DialogWidth;
            background.Height = DialogHeight;
            title.Y = 15;

            campaignListWidth = (565 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 180));

            // The content starts at 125 on desktop (15 + 110) and at 175 on mobile.
            int offset = (int)title.Y + 110 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 50);

            // An event box takes the first content slot and pushes the list 176 lower; on desktop,
            // for example, the list moves from 125 to 301.
            if (eventCampaign != null)
            {
                if (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow)
                {
                    eventCampaignBox.X = 30;
                }
                else
                {
                    // The 5-pixel shift centers the box, which is 10 narrower, over the mobile
                    // list.
                    eventCampaignBox.X = background.Width / 2f - campaignListWidth / 2 + 5;
                }
                eventCampaignBox.Y = offset;

                offset = (int)eventCampaignBox.Y + 176;
            }


            // The list fills the remaining height minus a 20-pixel bottom margin; for example, 768
            // - 301 - 20 = 447.
            campaignList.Layout(campaignListWidth, height - offset - 20);
            
            if (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow)
            {
                campaignList.X = 30;
            }
            else
            {
                campaignList.X = background.Width / 2f - campaignListWidth / 2;
            }

            campaignList.Y = offset;

            idolBoxHolder.X = width - 220;
            idolBoxHolder.Y = 18;

            // The idol text starts where the icon's 60-pixel area ends.
            idolText.X = idolIcon.X + idolIcon.MaxWidth;

            int startX = (int)idolBoxHolder.X;

            if (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow)
            {
                // On desktop, the title is centered in the strip to the left of the idol box.
                title.X = (startX - Mathf.Max(title.TextWidth, title.Width)) / 2f;
            }
            else
            {
                title.X = background.Width / 2f - Mathf.Max(title.TextWidth, title.Width) / 2f;
            }

            // The description is centered in the same strip left of the idol box.
            descriptionText.X = (startX - descriptionText.TextAreaWidth) / 2f;
            descriptionText.Y = title.Y + Mathf.Max(title.TextHeight, title.Height) + 5 + (!CrusadersGame.GameScreen.UISettings.MobileCampaignWindow ? 0 : 4);

            // The details panel is centered in the space right of the list when it fits. For
            // example, width 1024 leaves 429, and a 400-wide panel moves from 595 to 609.5.
            int left = width - (campaignListWidth + 30);

            objectiveDetails.X = campaignListWidth + 30;
            if (left - objectiveDetails.Width > 0)
            {
                objectiveDetails.X += (left - objectiveDetails.Width) / 2f;
            }
            objectiveDetails.Y = (int)title.Y + 110;
        }

        private CampaignMobileObjectivesDialog activeMobileObjectiveDialog = null;

        public void ShowObjective(ObjectiveDef def)
        {
            selectedObjective = def;

            // On mobile, list scrolling is paused and the popout is kept so that a start or an
            // abandon can close it.
            if (CrusadersGame.GameScreen.UISettings.MobileCampaignWindow)
            {
                scrollerEnabled = false;
                activeMobileObjectiveDialog = GameDialogs.Instance.ShowMobileCampaignObjectivesPopout(def, currentObjective != null, false, this, clickX, clickY);
            }
            else
            {
                // On desktop, the panel is refilled and told whether an objective is already
                // active.
                objectiveDetails.Init(def, false, UISettings.MobileCampaignWindow, false, currentObjective != null);
            }
        }

        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);

            // The event box receives updates only while an event campaign is shown.
            if (eventCampaign != null)
            {
                eventCampaignBox.Update(timeElapsed);
            }
        }
    }
}
