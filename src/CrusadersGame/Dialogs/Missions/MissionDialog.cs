/*
 * Runs the missions screen. Show binds the controller and campaign data, makes the details panel
 * once and subscribes once to mission data changes. Refresh rebuilds the mission buttons, picks
 * the selected mission and the free heroes, and lays out the panel. It runs on Show and on each
 * mission data change while the dialog is active. The details panel and its hero slots call back
 * into HeroAssigned, ReturnHero and MissionAssignmentsUpdated, which keep the free hero boxes in
 * step with the slots. Mission buttons and hero boxes are pooled and reused across refreshes.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;

namespace CrusadersGame.Dialogs.Missions
{
    /// <summary>
    /// The missions screen: the missions on offer and under way on the left, the chosen
    /// mission's details panel in the middle, and right of it the heroes free to send. Clicking a
    /// hero puts it in the mission's first empty slot; the panel starts or completes the mission.
    /// </summary>
    public class MissionDialog : Dialog
    {
        public static readonly int MissionButtonWidth = 220;
        public static readonly int PanelWidth = 620;
        public static readonly int PanelHeight = 520;

        private CrusadersGameController controller;
        private ActiveCampaignData activeCampaignData;

        private Drawable background = new Drawable("UIPhone_GeneralBackground");
        private Drawable titleText = new Drawable();
        private DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", string.Empty);
        private DrawableButton completeAllButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        private Drawable noMissionsText = new Drawable();

        private MissionDetailsPanel detailsPanel;
        private List<DrawableButton> missionButtons = new List<DrawableButton>();
        private List<MissionHeroBox> heroBoxes = new List<MissionHeroBox>();
        private List<Hero> freeHeroes = new List<Hero>();
        private MissionDef selectedMission;
        /// <summary>
        /// Guards the subscription below, so showing the dialog again does not add the handler a
        /// second time and refresh once per extra subscription.
        /// </summary>
        private bool eventsAdded;

        public MissionDialog(Drawable parentClip) : base(parentClip)
        {
            name = "MissionDialog";

            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);

            titleText.SetTint(255, 232, 66);
            titleText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_title"), "Grobold36", "left", 1f);
            titleText.X = 20;
            titleText.Y = 15;
            addChild(titleText);

            closeButton.OnClick = ClickedClose;
            addChild(closeButton);

            completeAllButton.MatchTextSize = false;
            completeAllButton.SetWidth(MissionButtonWidth);
            completeAllButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_complete_all_button"), "Grobold18", "left", 1f);
            completeAllButton.OnClick = ClickedCompleteAll;

            noMissionsText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_no_missions"), "Grobold20", "left", 1f);
        }

        public ActiveCampaignData ActiveCampaignData
        {
            get { return activeCampaignData; }
        }

        public CrusadersGameController GameController
        {
            get { return controller; }
        }

        public void Show(CrusadersGameController controller, ActiveCampaignData activeCampaignData)
        {
            this.controller = controller;
            this.activeCampaignData = activeCampaignData;

            if (detailsPanel == null)
            {
                // The panel is made on the first Show and kept after that; the large kind is used
                // on mobile devices.
                detailsPanel = GameSettings.IsMobileDevice ? new MissionDetailsPanelLarge(this) : new MissionDetailsPanel(this);
                detailsPanel.Init();
            }

            if (!eventsAdded)
            {
                activeCampaignData.EventDispatcher.MissionDataUpdated += MissionDataUpdated;
                eventsAdded = true;
            }

            selectedMission = null;
            Refresh();
            ShowDialog();
        }

        private void MissionDataUpdated(ActiveCampaignData acd)
        {
            // Changes that arrive while the dialog is hidden are skipped; the next Show refreshes
            // anyway.
            if (Active)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the mission list and the free heroes, and shows the mission chosen before (or
        /// the first one) in the panel.
        /// </summary>
        private void Refresh()
        {
            // Sized to the screen on every refresh, so a changed screen size is picked up here.
            DialogWidth = GameSettings.ScreenWidth;
            DialogHeight = GameSettings.ScreenHeight;
            background.Width = DialogWidth;
            background.Height = DialogHeight;

            closeButton.X = DialogWidth - closeButton.Width - 15;
            closeButton.Y = 10;

            // Only missions under way or open to start are listed, in the order MissionDef.Sort
            // gives.
            List<MissionDef> missions = controller.UserData.MissionHandler.Missions.Where(m => m.Active || m.Available).ToList();
            missions.Sort(MissionDef.Sort);

            // Every pooled button is taken down first. Buttons beyond the current mission count
            // stay out of the display until the list grows again.
            foreach (DrawableButton button in missionButtons)
            {
                button.RemoveFromParent();
            }

            float y = 80;
            for (int i = 0; i < missions.Count; i++)
            {
                if (missionButtons.Count < i + 1)
                {
                    DrawableButton newButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
                    newButton.MatchTextSize = false;
                    newButton.SetWidth(MissionButtonWidth);
                    missionButtons.Add(newButton);
                }
                DrawableButton button = missionButtons[i];
                MissionDef mission = missions[i];
                // An active mission's name gets a space and either the done text or the away text;
                // a mission not started gets no suffix.
                string state = mission.Active ? " " + (mission.ReadyToComplete ? CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_mission_done") : CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_mission_away")) : string.Empty;
                button.SetButtonText(mission.Name + state, "Grobold14", "left", 1f);
                // mission is declared inside the loop, so each button's handler holds its own
                // mission.
                button.OnClick = () => SelectMission(mission);
                button.X = 20;
                button.Y = y;
                addChild(button);
                y += button.Height + 8;
            }

            completeAllButton.RemoveFromParent();
            // Shown only when at least two missions are ready; with exactly one, that mission is
            // completed on its own.
            if (missions.Count(m => m.Active && m.ReadyToComplete) > 1)
            {
                completeAllButton.X = 20;
                completeAllButton.Y = y + 10;
                addChild(completeAllButton);
            }

            // Keeps the previous choice while it is still listed. Otherwise the first mission is
            // chosen, or none when the list is empty.
            if (selectedMission == null || !missions.Contains(selectedMission))
            {
                selectedMission = missions.Count > 0 ? missions[0] : null;
            }

            detailsPanel.RemoveFromParent();
            noMissionsText.RemoveFromParent();
            if (selectedMission != null)
            {
                // Right of the mission buttons: 20 + 220 + 20 = 260.
                detailsPanel.X = 20 + MissionButtonWidth + 20;
                detailsPanel.Y = 80;
                addChild(detailsPanel);
                // The free heroes are rebuilt before the panel takes the mission, so heroes it
                // puts into slots are then taken off the fresh list through HeroAssigned.
                SetFreeHeroes();
                detailsPanel.SetMission(selectedMission);
                detailsPanel.Layout(PanelWidth, PanelHeight);
            }
            else
            {
                noMissionsText.X = 20 + MissionButtonWidth + 20;
                noMissionsText.Y = 80;
                addChild(noMissionsText);
                SetFreeHeroes();
            }
        }

        private void SelectMission(MissionDef mission)
        {
            selectedMission = mission;
            SetFreeHeroes();
            detailsPanel.SetMission(mission);
        }

        /// <summary>
        /// The owned heroes that are on no mission, in the order of the hero list.
        /// </summary>
        private void SetFreeHeroes()
        {
            // Owned heroes that are on no mission, in hero list order.
            freeHeroes = activeCampaignData.HeroHandler.Heroes.Where(h => h.Owned && !controller.UserData.MissionHandler.isCrusaderOnMission(h.Def.ID)).ToList();
            LayoutHeroBoxes();
        }

        private void LayoutHeroBoxes()
        {
            foreach (MissionHeroBox box in heroBoxes)
            {
                box.RemoveFromParent();
            }

            // The free heroes fill the column right of the panel, row by row.
            float left = 20 + MissionButtonWidth + 20 + PanelWidth + 20;
            float x = left;
            float y = 80;
            for (int i = 0; i < freeHeroes.Count; i++)
            {
                if (heroBoxes.Count < i + 1)
                {
                    MissionHeroBox newBox = new MissionHeroBox();
                    newBox.OnClick = HeroBoxClicked;
                    heroBoxes.Add(newBox);
                }
                MissionHeroBox box = heroBoxes[i];
                box.Init(freeHeroes[i]);
                if (x + MissionHeroBox.BoxWidth > DialogWidth - 20)
                {
                    x = left;
                    y += MissionHeroBox.BoxHeight + 10;
                }
                box.X = x;
                box.Y = y;
                addChild(box);
                x += MissionHeroBox.BoxWidth + 10;
            }
        }

        private void HeroBoxClicked(MissionHeroBox box)
        {
            // Heroes can only be added to a mission that has not started.
            if (selectedMission == null || selectedMission.Active)
            {
                return;
            }
            detailsPanel.assignHero(box.Hero);
        }

        /// <summary>
        /// A hero placed in a slot leaves the list of free heroes.
        /// </summary>
        public void HeroAssigned(Hero hero)
        {
            // The boxes are laid out again only if the hero was in the list.
            if (freeHeroes.Remove(hero))
            {
                LayoutHeroBoxes();
            }
        }

        /// <summary>
        /// A hero taken out of a slot goes back to the list of free heroes.
        /// </summary>
        public void ReturnHero(Hero hero)
        {
            if (!freeHeroes.Contains(hero))
            {
                // A returned hero goes to the end of the list, not back to its place in hero list
                // order.
                freeHeroes.Add(hero);
                LayoutHeroBoxes();
            }
        }

        /// <summary>
        /// Lights the free heroes that carry a tag the mission still needs.
        /// </summary>
        public void MissionAssignmentsUpdated(MissionDef def, List<string> outstandingTags)
        {
            foreach (MissionHeroBox box in heroBoxes)
            {
                if (box.Hero != null)
                {
                    // Nothing is lit for a mission already under way. Otherwise a box is lit when
                    // any of its hero's tags is among those still needed.
                    box.SetHighlighted(!def.Active && box.Hero.Def.Tags.Any(tag => outstandingTags.Contains(tag)));
                }
            }
        }

        public override void Update(float timeElapsed)
        {
            // Null until the first Show makes the panel.
            if (detailsPanel != null)
            {
                detailsPanel.Update(timeElapsed);
            }
        }

        private void ClickedCompleteAll()
        {
            GameDialogs.Instance.ShowCompleteAllMissionsDialog(controller);
        }

        private void ClickedClose()
        {
            Hide();
        }
    }
}
