/*
 * Shows one mission's details in a panel: header, description, duration or countdown, required-tag
 * boxes, hero slots, a reward area with tooltip, success odds and a start or complete button.
 * SetMission is the entry point. It clears the previous mission's slots and tags, fills the texts,
 * grows the reusable pools of tag boxes and hero slots as needed, then runs UpdatePanelDisplay and
 * Layout. assignHero and heroDragComplete put heroes into slots and then refresh through
 * UpdatePanelDisplay, which recomputes checkmarks, odds and button state and reports outstanding
 * tags to the parent dialog. The Large subclass swaps graphics, fonts, slot type and layout, and
 * leaves out the description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using Engine.Dialogs;
using Engine.Core;
using UnityEngine;
using Engine.Utilities;
using Color = UnityEngine.Color;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// Base panel. Its fonts and header width come from virtual properties, and its hero slot type
    /// and layout come from virtual methods, so a subclass can restyle it without touching the
    /// mission logic.
    /// </summary>
    public class MissionDetailsPanel : Engine.Display.Drawable
    { 
        /// <summary>
        /// Supplies campaign data, the game controller and the mission handler, and receives the
        /// callbacks for returned or assigned heroes and for changes in assignments.
        /// </summary>
        protected MissionDialog parentDialog;
        protected Engine.Display.Drawable background = new Engine.Display.Drawable("UIPhone_HeroBench_HeroBackground");
        protected Engine.Display.Drawable glow = new Engine.Display.Drawable("UIPhone_ReturnRewardBackground");

        protected Drawable headerText = new Drawable();
        protected Drawable descriptionText = new Drawable();
        protected Drawable durationText = new Drawable();
        protected Drawable headerBG = new Drawable("DailyQuestItemBoxInnerBG");


        protected Drawable rewardAreaBG = new Drawable("DailyQuestItemBoxInnerBG");
        protected Drawable rewardIconBG = new Drawable("MissionUI_MissionItem_RewardBox");
        protected Drawable rewardSuccessRateText = new Drawable();
        protected Drawable rewardDescription = new Drawable();
        protected Drawable rewardText = new Drawable();
        protected Drawable rewardTextShadow = new Drawable();
        /// <summary>
        /// Fixed 97 by 97 box for the reward graphic; the Large layout centres it using MaxWidth
        /// and MaxHeight.
        /// </summary>
        public UniformScaledGraphic rewardIcon = new UniformScaledGraphic(97, 97, 1);
        protected DrawableButton startButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);

        /// <summary>
        /// Pool of tag boxes reused across missions. It only grows, so after a mission with many
        /// tags it can hold more boxes than the current mission needs. Only the first
        /// def.RequiredTags.Count boxes are initialised for the current mission.
        /// </summary>
        protected List<MissionTagBoxBase> propertyTags = new List<MissionTagBoxBase>();
        /// <summary>
        /// Pool of hero slots reused across missions; only the first numHeroes belong to the
        /// current mission.
        /// </summary>
        public List<MissionHeroSlot> heroSlots = new List<MissionHeroSlot>();

        protected MissionPropertyTagDisplay missionPropertiesDsplay = new MissionPropertyTagDisplay();
        protected MissionDef def;
        /// <summary>
        /// Slot count of the current mission, copied from def.Slots in SetMission; the hero loops
        /// and the layout stop here instead of at heroSlots.Count.
        /// </summary>
        protected int numHeroes;

        protected ColoredGameToolTip tooltip = new ColoredGameToolTip();
        protected ToolTipData tooltipData = new ToolTipData(null);

        protected Drawable messageBg = new Drawable("UIPhone_NotENoughBG");
        protected Drawable messageText = new Drawable();
        
        /// <summary>
        /// The constructor sets the button size to 160 by 85; the Large layout gives the reward
        /// area the same height. Texts that depend on a mission are added later by SetMission
        /// through AddText.
        /// </summary>
        public MissionDetailsPanel(MissionDialog parentDialog)
        {
            this.parentDialog = parentDialog;
            startButton.MatchTextSize = false;
            startButton.ConstrainText = true;
            startButton.SetWidth(160);
            startButton.SetHeight(85);
            startButton.OnClick = StartButtonClicked;
            background.NineRect = new Rect(0.5f, 0.55f, 0.5f, 0.55f);
            rewardAreaBG.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);

            headerBG.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);

            messageBg.NineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
            messageBg.gotoAndStop(0);

            addChild(background);
            addChild(glow);
            addChild(headerBG);
            addChild(startButton);
            addChild(rewardAreaBG);
            addChild(rewardIconBG);
            addChild(rewardSuccessRateText);
            addChild(rewardDescription);
            // The shadow is added before rewardText, so it draws underneath; Layout offsets it 4
            // pixels right and down.
            addChild(rewardTextShadow);
            addChild(rewardText);
            addChild(rewardIcon);
            addChild(missionPropertiesDsplay);

            glow.Alpha = 0.3f;
            rewardDescription.TextAreaWidth = 300;

            // A mouse click shows the tooltip as well as hovering does, so it can also be opened
            // without hover.
            rewardIcon.Events.MouseEnter += ShowTooltip;
            rewardIcon.Events.MouseExit += HideTooltip;
            rewardIcon.Events.MouseClick += ShowTooltip;
        }

        public MissionDialog ParentDialog
        {
            get { return parentDialog; }
        }

        /// <summary>
        /// The base fonts are Grobold16 for the duration, Grobold26 for the header, and Grobold22
        /// as the fallback when the header is too wide.
        /// </summary>
        protected virtual string DurationFontSize
        {
            get
            {
                return "Grobold16";
            }
        }

        protected virtual string HeaderFontSize
        {
            get
            {
                return "Grobold26";
            }
        }

        /// <summary>
        /// Width in pixels above which SetMission sets the header again in HeaderFontSizeSmall.
        /// </summary>
        protected virtual int HeaderMaxWidth
        {
            get
            {
                return 400;
            }
        }

        protected virtual string HeaderFontSizeSmall
        {
            get
            {
                return "Grobold22";
            }
        }

        /// <summary>
        /// Called by SetMission after ClearPane to put the mission texts on the panel; the Large
        /// override leaves out descriptionText.
        /// </summary>
        public virtual void AddText()
        {
            addChild(headerText);
            addChild(descriptionText);
            addChild(durationText);
            addChild(rewardSuccessRateText);
            addChild(rewardDescription);
        }

        public virtual void RemoveText()
        {
            removeChild(headerText);
            removeChild(descriptionText);
            removeChild(rewardSuccessRateText);
            removeChild(rewardDescription);
            removeChild(durationText);
        }

        /// <summary>
        /// Order matters. ClearPane has to run before the slot and tag pools are refilled, SetTags
        /// has to run before UpdatePanelDisplay reads propertyTags, and Layout runs last because it
        /// measures the text widths and heights set here.
        /// </summary>
        public void SetMission(MissionDef def)
        {
            ClearPane();
            this.def = def;

            AddText();

            SetTags(def);
            InitProperites();
            headerText.SetText(def.Name, HeaderFontSize, "left");
            // Fallback when the header is too wide: for example, a name that measures 430 pixels
            // in Grobold26 goes over the 400 limit and is set again in Grobold22. In the Large
            // subclass both sizes are Grobold26, so the second call changes nothing.
            if (headerText.TextWidth > HeaderMaxWidth)
            {
                headerText.SetText(def.Name, HeaderFontSizeSmall, "left");
            }

            descriptionText.SetText(def.Description, "Verdana11", "center");
            
            // Three duration states. An inactive mission shows its full duration, an active and
            // finished mission shows the ready text, and an active running mission shows the time
            // left, which Update then keeps refreshing.
            if (!def.Active)
            {
                string durationString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_duration");

                durationString = durationString.Replace("$(time)", Utils.FormatTime(def.Duration, true, false));

                durationText.SetText(durationString, DurationFontSize, "left");
            }
            else
            {
                if (def.ReadyToComplete)
                {
                    string durationString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_ready_to_complete");
                    durationText.SetText(durationString, DurationFontSize, "left");
                }
                else
                {
                    string durationString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_completes_in");
                    durationString = durationString.Replace("$(time)",Utils.FormatTime2((int)def.TimeToComplete, Utils.TimeResolution.Seconds, false, 2));
                    durationText.SetText(durationString, DurationFontSize, "left");
                }
            }

            rewardIcon.SetGraphicByID(def.RewardGraphic);
            
            rewardDescription.SetText(def.GetRewardString(parentDialog.ActiveCampaignData), "Grobold16", "center");

            // The hero slot pool grows one slot at a time through the virtual GetNextHeroSlot, so
            // the Large panel gets Large slots. Slots already in the pool are reused and added
            // back as children.
            numHeroes = def.Slots;
            for (int i = 0; i < numHeroes; i++)
            {
                if (i >= heroSlots.Count)
                    heroSlots.Add(GetNextHeroSlot());
                
                addChild(heroSlots[i]);

                // An active mission has its crusaders fixed already: def.CrusadersOnMission[i]
                // fills slot i in order. The panel refresh is skipped here because
                // UpdatePanelDisplay runs once after the loop.
                if (def.Active)
                {
                    assignHero(parentDialog.ActiveCampaignData.HeroHandler.GetHeroByID(def.CrusadersOnMission[i]),false);
                }
            }

            // The shortage message is taken off first on every call, so a warning left from an
            // earlier mission never stays up.
            removeChild(messageBg);
            removeChild(messageText);

            // Shown only for missions that have not started. For example, Slots 3 with 1 crusader
            // available gives needed = 2, so the plural word is used; with 2 available, needed = 1
            // and the singular word is used. $(max) is filled with the overall limit on crusaders
            // for missions, not with the number available.
            if (!def.Active && parentDialog.GameController.UserData.MissionHandler.NumCrusadersAvailableToMission < def.Slots)
            {
                addChild(messageBg);
                addChild(messageText);

                // These widths are set again in Layout; setting them here also wraps the text at
                // the right width before it is measured.
                messageBg.Width = background.Width - 50;
                messageText.TextAreaWidth = messageBg.Width - 30;

                int neededNumCrusaders = def.Slots - parentDialog.GameController.UserData.MissionHandler.NumCrusadersAvailableToMission;
                int availableNumCrusaders = parentDialog.GameController.UserData.MissionHandler.MaxNumOfCrusadersAllowedOnMissions;

                string message = CrusadersGameDataSet.Instance.GetTextDefineByKey("not_enough_crusaders_for_mission");

                string crusadersString = CrusadersGameDataSet.Instance.GetTextDefineByKey(neededNumCrusaders <= 1 ? "crusaders_word_capitolized_singular" : "crusaders_word_capitolized_plural");

                message = message.Replace("$(amount)", neededNumCrusaders + "");
                message = message.Replace("$(max)", availableNumCrusaders + "");
                message = message.Replace("$(crusaders_word)", crusadersString);

                messageText.SetText(message, "Grobold20", "center");
            }

            UpdatePanelDisplay();
            Layout((int)background.Width, (int)background.Height);
        }

        /// <summary>
        /// Factory for new pool slots; the Large subclass overrides it to return
        /// MissionHeroSlotLarge.
        /// </summary>
        protected virtual MissionHeroSlot GetNextHeroSlot()
        {
            return new MissionHeroSlot(parentDialog.GameController, this);
        }

        /// <summary>
        /// Heroes go back to the dialog only while the mission is inactive; crusaders on an active
        /// mission stay locked in their slots.
        /// </summary>
        public void ReturnHero(Hero hero)
        {
            if (!def.Active)
                parentDialog.ReturnHero(hero);
        }

        /// <summary>
        /// Only the current mission's slots are tested, and the hero goes into the first slot whose
        /// Dropable accepts the mouse position. If none accepts it, nothing is assigned, but the
        /// panel still refreshes.
        /// </summary>
        public void heroDragComplete(MissionHeroBox heroBox, Vector2 mousePosition, Hero hero)
        {
            MissionHeroSlot slot = null;
            for (int i = 0; i < numHeroes; i++)
            {
                if (heroSlots[i].Dropable((int)mousePosition.x, (int)mousePosition.y))
                {
                    slot = heroSlots[i];
                    heroSlots[i].SetHero(hero, def, false);
                    break;
                }
            }
            UpdatePanelDisplay();
        }

        /// <summary>
        /// Puts the hero in the first empty slot of the current mission and returns false if every
        /// slot is full. def.Active is passed to SetHero, so heroes loaded for a running mission
        /// are set differently from heroes the player drags in. The panel refreshes only when a
        /// slot was actually filled and updatePanel is true.
        /// </summary>
        public bool assignHero(Hero hero, bool updatePanel = true)
        {
            bool returnValue = false;
            for (int i = 0; i < numHeroes; i++)
            {
                if (heroSlots[i].Empty)
                {
                    heroSlots[i].SetHero(hero, def, def.Active);
                    returnValue = true;
                    break;
                }
            }
            if (updatePanel)
            {
                if (returnValue) UpdatePanelDisplay();
            }
            return returnValue;
        }

        public void HeroAssigned(Hero hero)
        {
            parentDialog.HeroAssigned(hero);
        }

        /// <summary>
        /// Recomputes everything that depends on the assigned heroes: tag checkmarks, success odds,
        /// button label and enabled state. It ends by reporting the outstanding tags to the parent
        /// dialog. It does nothing until SetMission has set def.
        /// </summary>
        public void UpdatePanelDisplay()
        {
            if(def == null)
                    return;
            
            // Every checkmark of the current mission is cleared first, so removing a hero also
            // removes the ticks it gave.
            for (int i = 0; i < def.RequiredTags.Count; i++)
            {
                    propertyTags[i].ShowCheckmark(false);
            }

            // Flattens the tags of every hero in the whole slot pool. Empty slots give an empty
            // set, so only filled slots add tags. The scan covers the whole pool, not just the
            // current mission's slots.
            var missionTags = from s in heroSlots
                              from t in s.Empty ? new HashSet<string>() : s.Hero.Def.Tags
                              select t;

            foreach (string tag in missionTags)
            {
                for (int i = 0; i < def.RequiredTags.Count; i++)
                {
                    // The break stops at the first matching box, so each tag occurrence ticks at
                    // most one box. The Checked test lets a later occurrence of the same tag reach
                    // the next box that lists it. For example, with required tags [X, X], two
                    // heroes with X are needed to tick both.
                    if (!propertyTags[i].Checked&&tag == propertyTags[i].Tag)
                    {
                        propertyTags[i].ShowCheckmark(true);
                        break;
                    }
                }
            }

            float odds = ParentDialog.ActiveCampaignData.UserData.MissionHandler.GetMissionOdds(def, GetAssignedHeros());

            string successChanceString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_success_chance");

            // The odds value is put into the text as it is, with no rounding.
            successChanceString = successChanceString.Replace("$(amount)", "" + odds);

            rewardSuccessRateText.SetText(successChanceString, "Grobold26", "left");

            startButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_dialog_complete_button"), "Grobold22", "left");

            // The button is enabled in two cases: an active mission that is ready to complete, or
            // an inactive mission with exactly def.Slots filled slots. For example, with 2 of 3
            // slots filled it stays disabled. The label is set to the complete text first and
            // changes to the start text only when an inactive mission can start.
            startButton.Enabled = (def.Active && def.ReadyToComplete) || (!def.Active && heroSlots.Where(s => !s.Empty).ToList().Count == def.Slots);
            if (startButton.Enabled && !def.Active)
            {
                startButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_dialog_start_button"), "Grobold22", "left");
            }
            parentDialog.MissionAssignmentsUpdated(def, outstandingRequiredTags());
        }

        /// <summary>
        /// Only the countdown of an active, unfinished mission is rebuilt on each call. Once
        /// ReadyToComplete is true this method leaves the text alone, and the ready wording comes
        /// from SetMission.
        /// </summary>
        public void Update(float timeElapsed)
        {
            if (def != null && def.Active && !def.ReadyToComplete)
            {
                string durationString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_completes_in");
                durationString = durationString.Replace("$(time)", Utils.FormatTime2((int)def.TimeToComplete, Utils.TimeResolution.Seconds, false, 2));
                durationText.SetText(durationString, DurationFontSize, "left");
            }
        }

        /// <summary>
        /// Lists the required tags whose boxes carry no checkmark; SetTags and UpdatePanelDisplay
        /// pass the result to the parent dialog. When def is null, every box is read.
        /// </summary>
        public List<string> outstandingRequiredTags()
        {
            // This reads only the tag boxes of the current mission. Boxes kept from an earlier
            // mission with more tags are not counted here.
            return (propertyTags.Take(def == null ? propertyTags.Count : def.RequiredTags.Count).Where(t => !t.Checked)).Select(t => t.Tag).ToList();
        }

        /// <summary>
        /// Sets the texts and colours that do not depend on a mission, and disables the button
        /// until UpdatePanelDisplay decides. descriptionText gets a fixed width of 570, which the
        /// base Layout uses to centre it.
        /// </summary>
        public void Init()
        {
            startButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_dialog_complete_button"), "Grobold22", "left");
            startButton.Enabled = false;
            descriptionText.TextAreaWidth = 570;

            rewardSuccessRateText.SetTint(Color.green);

            rewardText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_dialog_reward_header"), "Grobold26", "left");
            rewardText.SetTint(new Color(255f / 255f, 220.0f / 255f, 14.0f / 255f));
            // The shadow copies the header text after it has been set, so the two always match;
            // only its tint and position differ.
            rewardTextShadow.SetText(rewardText.GetText(), "Grobold26", "left");
            rewardTextShadow.SetTint(new Color(96f / 255, 29f / 255, 1f / 255));
        }
        
        public void InitProperites()
        {
            missionPropertiesDsplay.Init(def, 1.25f);
        }

        /// <summary>
        /// Clears the checkmarks and removes every box in the pool from the panel, so boxes left
        /// from an earlier mission do not show. The boxes stay in propertyTags for reuse.
        /// </summary>
        private void ClearTags()
        {
            for (int i = 0; i < propertyTags.Count; i++)
            {
                propertyTags[i].ShowCheckmark(false);
                removeChild(propertyTags[i]);
            }
            missionPropertiesDsplay.Clear();
        }

        /// <summary>
        /// Empties and removes every slot in the pool, not just the current mission's slots, before
        /// a new mission is loaded.
        /// </summary>
        public void ClearPane()
        {
            for (int i = 0; i < heroSlots.Count; i++)
            {
                heroSlots[i].ClearHero();
                removeChild(heroSlots[i]);
            }

            ClearTags();
        }

        /// <summary>
        /// Initialises one box per required tag, in order, and adds a box to the pool when the
        /// mission has more tags than the pool holds. For example, a pool of 2 boxes and 4 tags
        /// gives 2 new boxes.
        /// </summary>
        public void SetTags(MissionDef def)
        {
            for (int i = 0; i < def.RequiredTags.Count; i++)
            {
                if (i >= propertyTags.Count)
                    propertyTags.Add(new MissionTagBoxBase());

                propertyTags[i].InitTag(def.RequiredTags[i],null);

                addChild(propertyTags[i]);
            }
            parentDialog.MissionAssignmentsUpdated(def, outstandingRequiredTags());
        }

        /// <summary>
        /// With the button enabled, an inactive mission starts with the assigned heroes, and an
        /// active mission opens the dialog for completing it.
        /// </summary>
        private void StartButtonClicked()
        {
            if (!def.Active)
            {
                parentDialog.ActiveCampaignData.UserData.MissionHandler.StartMission(def, GetAssignedHeros(), MissionStartCallback);
            }
            else
            {
                GameDialogs.Instance.ShowCompleteMissionDialog(parentDialog.GameController,def);
            }
        }

        private void MissionStartCallback()
        { 
        }

        /// <summary>
        /// The heroes come back in slot order, with empty slots skipped; this is the list used for
        /// the odds and for starting the mission.
        /// </summary>
        private List<Hero> GetAssignedHeros()
        {
            return heroSlots.Where(s => !s.Empty).Select(s => s.Hero).ToList();
        }

        private void HideTooltipOnMouseDown(Vector2 v)
        {
            HideTooltip(null);
        }

        /// <summary>
        /// Also detaches the global mouse-down handler, so a hidden tooltip no longer listens for
        /// presses.
        /// </summary>
        private void HideTooltip(Drawable e)
        {
            MouseUpdater.Instance.MouseDown -= HideTooltipOnMouseDown;
            tooltip.Hide();
        }

        /// <summary>
        /// Attaches a global mouse-down handler first, so the next press anywhere closes the
        /// tooltip. The tooltip is then rebuilt from the current mission's reward text and placed
        /// at the horizontal middle of the reward icon.
        /// </summary>
        private void ShowTooltip(Drawable e)
        {
            MouseUpdater.Instance.MouseDown += HideTooltipOnMouseDown;
            tooltipData.BuildFromDescription(def.RewardToolTip);
            tooltip.Init(tooltipData);
            tooltip.Show(DialogManager.Instance.GetUILayer(), rewardIcon.ScreenX + rewardIcon.MaxWidth / 2, rewardIcon.ScreenY);
        }
        /// <summary>
        /// Places every child using the given size and the text sizes measured after SetText, so it
        /// must run after the texts change. SetMission calls it with the background's own size.
        /// </summary>
        public virtual void Layout(int width, int height)
        {   
            //fill available space 
            background.Width = width;
            background.Height = height;

            glow.ScaleX = 2.6f;
            glow.ScaleY = 2.6f;

            // The glow is centred after scaling, because glow.Width already includes the 2.6
            // scale.
            glow.X = width / 2 - glow.Width / 2;
            glow.Y = height / 2 - glow.Height / 2;

            headerText.X = 20;
            headerText.Y = 8;

            headerBG.X = 0;
            headerBG.Y = 0;
            headerBG.Width = width;
            headerBG.Height = 50;

            startButton.X = width - startButton.Width - 15;
            
            descriptionText.X = width / 2 - descriptionText.TextAreaWidth / 2;
            descriptionText.Y = 60;

            durationText.Y = descriptionText.Y + descriptionText.TextHeight + 10;
            durationText.X = width / 2 - durationText.TextWidth / 2;

            rewardAreaBG.X = 60;

            rewardAreaBG.Height = startButton.Height;
            // The reward area sits 20 pixels above the bottom edge and is exactly as tall as the
            // start button. It stretches from x 60 to 13 pixels left of the button, and the button
            // is placed on the same row.
            rewardAreaBG.Y = height - rewardAreaBG.Height - 20;

            rewardAreaBG.Width = startButton.X - rewardAreaBG.X - 13;

            startButton.Y = rewardAreaBG.Y;

            rewardIconBG.ScaleX = rewardIconBG.ScaleY = rewardIcon.ScaleX = rewardIcon.ScaleY = 1.1f;
            rewardIconBG.Rotation = 120f;
            rewardIconBG.X = 67;
            rewardIconBG.Y = rewardAreaBG.Y - 12 + 125;

            rewardText.X = 37;
            rewardText.Y = rewardIconBG.Y - 10 - 125;

            rewardTextShadow.X = rewardText.X + 4;
            rewardTextShadow.Y = rewardText.Y + 4;

            rewardIcon.X = rewardIconBG.X - 35;
            rewardIcon.Y = rewardIconBG.Y - 120;

            rewardSuccessRateText.X = rewardAreaBG.X + (rewardAreaBG.Width - rewardSuccessRateText.TextWidth) / 2f;
            rewardSuccessRateText.Y = rewardAreaBG.Y + 6;

            rewardDescription.X = rewardAreaBG.X + rewardAreaBG.Width * 0.5f - rewardDescription.TextAreaWidth * 0.5f;
            rewardDescription.Y = rewardSuccessRateText.Y + rewardSuccessRateText.TextHeight + 5;

            if (numHeroes != 0)
            {
                float spacingBetweenHeroes = 120;
                // Centres the slots 120 pixels apart. For example, width 800 with 3 slots gives
                // left = 400 - 120 = 280, so the slots sit at 280, 400 and 520.
                float left = width / 2 - (numHeroes - 1) * spacingBetweenHeroes / 2;
                for (int i = 0; i < numHeroes; i++)
                {
                    heroSlots[i].X = left + spacingBetweenHeroes * i;
                    heroSlots[i].Y = 300;
                    
                }
            }

            // Every box in the pool is placed here, 40 pixels apart from x 10, on a row 50 pixels
            // under the duration text.
            if (propertyTags.Count != 0)
            {
                float propertySpacing = 40;
                float left = 10;
                for (int i = 0; i < propertyTags.Count; i++)
                {
                    propertyTags[i].X = left + propertySpacing * i;
                    propertyTags[i].Y = durationText.Y + 50;
                }
            }

            missionPropertiesDsplay.Layout();
            missionPropertiesDsplay.X = (int)width - (int)50;
            missionPropertiesDsplay.Y = headerText.Y;

            messageBg.Width = background.Width - 50;
            messageText.TextAreaWidth = messageBg.Width - 30;
            // The message is set again with its own text so it wraps at the new width; its height
            // is measured only after this call.
            messageText.SetText(messageText.GetText(), "Grobold20", "center");

            messageBg.Height = messageText.TextHeight + 30;

            messageBg.X = (background.Width - messageBg.Width) / 2;
            // The message box is centred in the panel and then moved down 20 pixels.
            messageBg.Y = 20 + (background.Height - messageBg.Height) / 2; ;

            messageText.X = messageBg.X + (messageBg.Width - messageText.TextWidth) / 2;
            messageText.Y = messageBg.Y + (messageBg.Height - messageText.TextHeight) / 2;
        }
    }

    /// <summary>
    /// Restyles the panel with other graphics, a yellow header and Grobold26 everywhere. It uses
    /// Large hero slots, leaves out the description and lays tags out in rows.
    /// </summary>
    public class MissionDetailsPanelLarge : MissionDetailsPanel
    { 
        public MissionDetailsPanelLarge(MissionDialog parentDialog) : base(parentDialog)
        {
            rewardIconBG.LoadFromGraphicName("UIPhone_Missions_RewardBox");
            background.LoadFromGraphicName("UIPhone_Missions_DetailsBG");
            background.NineRect = new Rect(0.5f, 0.55f, 0.5f, 0.55f);
            headerText.Tint = Color.yellow;
        }

        protected override string HeaderFontSize
        {
            get
            {
                return "Grobold26";
            }
        }

        protected override int HeaderMaxWidth
        {
            get
            {
                return 400;
            }
        }

        protected override string HeaderFontSizeSmall
        {
            get
            {
                return "Grobold26";
            }
        }

        /// <summary>
        /// The duration uses the same Grobold26 as the header here, instead of the base Grobold16.
        /// </summary>
        protected override string DurationFontSize
        {
            get
            {
                return "Grobold26";
            }
        }

        /// <summary>
        /// Like the base layout, except there is no description. The duration goes right under the
        /// header, the reward area has a fixed height of 85 to match the button, the reward box
        /// straddles the left edge of the reward area, and the tags wrap into rows.
        /// </summary>
        public override void Layout(int width, int height)
        {
            //fill available space 
            background.Width = width;
            background.Height = height;

            glow.ScaleX = 2.6f;
            glow.ScaleY = 2.6f;

            glow.X = width / 2 - glow.Width / 2;
            glow.Y = height / 2 - glow.Height / 2;

            headerText.X = 20;
            headerText.Y = 8;

            headerBG.X = 0;
            headerBG.Y = 0;
            headerBG.Width = width;
            headerBG.Height = 50;

            startButton.X = width - startButton.Width - 15;

            durationText.Y = headerText.Y + headerText.TextHeight + 10;
            durationText.X = width / 2 - durationText.TextWidth / 2;

            rewardAreaBG.X = 60;
            rewardAreaBG.Height = 85;
            rewardAreaBG.Y = height - 20-85;
            rewardAreaBG.Width = startButton.X - rewardAreaBG.X - 13;

            startButton.Y = rewardAreaBG.Y;
            rewardIconBG.ScaleX = rewardIconBG.ScaleY = rewardIcon.ScaleX = rewardIcon.ScaleY = 1.1f;
            // The reward box is centred on the left edge of the reward area, half of it outside,
            // and centred vertically within that area.
            rewardIconBG.X = rewardAreaBG.X - rewardIconBG.Width / 2;
            rewardIconBG.Y = rewardAreaBG.Y + (rewardAreaBG.Height - rewardIconBG.Height) / 2;    
            
            rewardText.X = rewardIconBG.X + (rewardIconBG.Width - rewardText.TextWidth) / 2;
            rewardText.Y = rewardIconBG.Y - 10;

            rewardTextShadow.X = rewardText.X + 4;
            rewardTextShadow.Y = rewardText.Y + 4;

            rewardIcon.X = rewardIconBG.X + (rewardIconBG.Width - rewardIcon.MaxWidth) / 2;
            rewardIcon.Y = rewardIconBG.Y + (rewardIconBG.Height - rewardIcon.MaxHeight) / 2;

            rewardSuccessRateText.X = rewardAreaBG.X + (rewardAreaBG.Width - rewardSuccessRateText.TextWidth) / 2f;
            rewardSuccessRateText.Y = rewardAreaBG.Y + 6;

            rewardDescription.X = rewardAreaBG.X + rewardAreaBG.Width * 0.5f - rewardDescription.TextAreaWidth * 0.5f;
            rewardDescription.Y = rewardSuccessRateText.Y + 40;

            if (numHeroes != 0)
            {
                float spacingBetweenHeroes = 120;
                float left = width / 2 - (numHeroes - 1) * spacingBetweenHeroes / 2;
                for (int i = 0; i < numHeroes; i++)
                {
                    heroSlots[i].X = left + spacingBetweenHeroes * i;
                    heroSlots[i].Y = 275;
                }
            }

            // Reads def directly, so SetMission must have run first. At most 8 tags fit on a row,
            // 35 pixels apart, and each row is centred on the count of the first row. For example,
            // with 10 tags and width 800: itemsPerRow = 8, left = (800 - 280) / 2 = 260, and tag
            // index 8 moves to column 0 of the second row, 35 pixels lower.
            if (def.RequiredTags.Count != 0)
            {
                float propertySpacing = 35;
                int itemsPerRow = Math.Min(def.RequiredTags.Count, 8);
                float left = (width - propertySpacing * itemsPerRow) / 2;
                for (int i = 0; i < def.RequiredTags.Count; i++)
                {
                    propertyTags[i].X = left + propertySpacing * (i % 8);
                    propertyTags[i].Y = durationText.Y + 45 + (i / 8) * propertySpacing;
                }
            }

            missionPropertiesDsplay.Layout();
            missionPropertiesDsplay.X = (int)width - (int)50;
            missionPropertiesDsplay.Y = headerText.Y;

            messageBg.Width = background.Width - 50;
            messageText.TextAreaWidth = messageBg.Width - 30;
            messageText.SetText(messageText.GetText(), "Grobold20", "center");

            messageBg.Height = messageText.TextHeight + 30;

            messageBg.X = (background.Width - messageBg.Width) / 2;
            messageBg.Y = 20 + (background.Height - messageBg.Height) / 2; ;

            messageText.X = messageBg.X + (messageBg.Width - messageText.TextWidth) / 2;
            messageText.Y = messageBg.Y + (messageBg.Height - messageText.TextHeight) / 2;
        }

        /// <summary>
        /// The Large variant never shows the description text, and it adds the reward texts here,
        /// as the base version also does.
        /// </summary>
        public override void AddText()
        {
            addChild(headerText); 
            addChild(durationText);
            addChild(rewardSuccessRateText);
            addChild(rewardDescription);
        }

        /// <summary>
        /// The description was never added by this variant, so only the four texts that AddText
        /// adds are removed.
        /// </summary>
        public override void RemoveText()
        {
            removeChild(headerText);
            removeChild(rewardSuccessRateText);
            removeChild(rewardDescription);
            removeChild(durationText);            
        }

        /// <summary>
        /// Fills the pool with Large slots, which the Large layout places at y 275.
        /// </summary>
        protected override MissionHeroSlot GetNextHeroSlot()
        {
            return new MissionHeroSlotLarge(parentDialog.GameController, this);
        }
    }
}
