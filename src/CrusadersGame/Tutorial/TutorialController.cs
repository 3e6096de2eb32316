/*
 * Runs a scripted tutorial as an ordered list of states, one active at a time. Start skips past
 * states that are already done, applies the option changes those states would have made, and
 * enters the first unfinished state. Each state waits for its start conditions, runs its actions,
 * shows its dialog, blockers, arrows and allowed UI cutouts, then waits for its done conditions
 * before clearing everything and moving to the next state. Conditions are re-checked whenever a
 * subscribed game event, timer, dialog close or blocker click fires. UI targets are looked up by
 * name and retried when TutorialEvents announces a matching clip. Options are named flags that
 * hide or show UI and create a fake quest area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.Defs;
using CrusadersGame.FormationAbilities.FormationAbilityArrows;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameUtils;
using Engine.Core;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace CrusadersGame.Tutorial
{
    /// <summary>
    /// Expected call order is construction, Init with the state list, then Start, because Start
    /// iterates the list that Init stores; CancelTutorial can end a running tutorial at any point.
    /// </summary>
    public class TutorialController
    {
        /// <summary>
        /// The code treats each state's Index as its position in this list, since the next state is
        /// fetched as states[activeState.Index + 1].
        /// </summary>
        private List<TutorialStateDef> states;

        /// <summary>
        /// Flags currently in force; adding or removing one can change visible UI and fires a
        /// TutorialEvents notification.
        /// </summary>
        private readonly HashSet<string> tutorialOptions = new HashSet<string>();

        /// <summary>
        /// Kept after the tutorial finishes, so AtOrPastState still has a reference point.
        /// </summary>
        private TutorialStateDef activeState;
        /// <summary>
        /// False while the active state is waiting on its StartConditions and true once
        /// StartActiveState has run; CheckActiveStateConditions uses it to decide which condition
        /// list to test.
        /// </summary>
        private bool activeStateStarted;
        /// <summary>
        /// Set when a state is entered and cleared only by TutorialFinished.
        /// </summary>
        private bool active;
        private TutorialDialog tutorialDialog;
        private TutorialArrow tutorialArrow;

        private CrusadersGameController controller;
        private UIController uiController;

        /// <summary>
        /// Non-null only while the "fake_quest" option is set: AddOption creates it and
        /// RemoveOption drops it.
        /// </summary>
        private AreaLevel fakeArea;

        /// <summary>
        /// True only for the duration of CancelTutorial, so RemoveOption can skip firing
        /// option-removed events during teardown.
        /// </summary>
        public bool tearingDown;

        private static readonly Color FORMATION_ARROW_COLOR = UnityEngine.Color.blue;
        /// <summary>
        /// Holds the formation arrows and circles for the current state; it is attached to the
        /// character layer in SetupTutorialStateUI and detached in ClearState.
        /// </summary>
        private readonly OutlinedShapedContainerDrawable arrowContainer = new OutlinedShapedContainerDrawable();
        /// <summary>
        /// Pooled drawables are reused across states; the active lists record which ones must go
        /// back to their pool in ClearState.
        /// </summary>
        private ObjectPool<ArrowDrawable> arrowPool = new ObjectPool<ArrowDrawable>();
        private ObjectPool<CircleDrawable> circlePool = new ObjectPool<CircleDrawable>();
        private List<ArrowDrawable> activeArrows = new List<ArrowDrawable>();
        private List<CircleDrawable> activeCircles = new List<CircleDrawable>();

        /// <summary>
        /// A pending lookup for a UI clip that was not found yet. SearchNames lists every clip name
        /// whose availability should trigger a retry of ClipName with ClipParams.
        /// </summary>
        private struct ClipWaitInfo {
            public HashSet<string> SearchNames;
            public string ClipName;
            public string[] ClipParams;
            public Action<string, Drawable, Rect?> Callback;
        }

        /// <summary>
        /// Lets an AllowedUI entry with a matching Name run custom code instead of a clip lookup
        /// and cutout. Either action may be null.
        /// </summary>
        private struct SpecialUIHandler {
            public string Name;
            public Action<TutorialStateDef.NameAndParams> AllowUI;
            public Action<TutorialStateDef.NameAndParams> ClearUI;
        }

        private Dictionary<string, SpecialUIHandler> specialUIHandlers = new Dictionary<string, SpecialUIHandler>();

        /// <summary>
        /// Every pending lookup; NewTutorialClipAvailable retries them and ClearState empties the
        /// list so stale lookups cannot fire into a later state.
        /// </summary>
        private List<ClipWaitInfo> clipWaiters = new List<ClipWaitInfo>();

        private SimpleTimer waitTimer = new SimpleTimer();
        /// <summary>
        /// Conditions that currently have subscriptions, kept so ClearConditionListeners can undo
        /// exactly the subscriptions it made.
        /// </summary>
        private List<TutorialStateDef.NameAndParams> activeConditionListeners = new List<TutorialStateDef.NameAndParams>();
        /// <summary>
        /// Lookups queued for the "hero_info" and "hero_info_upgrade_confirm" conditions; they also
        /// sit in clipWaiters and are removed from it when condition listeners are cleared.
        /// </summary>
        private List<ClipWaitInfo> conditionUIWaiters = new List<ClipWaitInfo>();

        /// <summary>
        /// Set by WaitTimerDone, TutorialDialogClosed and BlockerClicked, and reset by
        /// WaitForConditionsOr at the start of every wait.
        /// </summary>
        private bool waitTimerComplete;
        private bool tutorialDialogClosed;
        private bool blockerClicked;

        /// <summary>
        /// Registers the single special UI handler and routes dialog closes and clip announcements
        /// into the condition and lookup logic.
        /// </summary>
        public TutorialController(CrusadersGameController controller)
        {
            this.controller = controller;
            uiController = controller.GameScreen.UIController;

            AddSpecialUIHandler("force_hero_drag", SetForceDrag, ClearForceDrag);

            tutorialDialog = new TutorialDialog(controller);
            tutorialArrow = new TutorialArrow(controller);

            tutorialDialog.OnClose = TutorialDialogClosed;

            controller.TutorialEvents.OnTutorialClipAvailable += NewTutorialClipAvailable;
        }

        /// <summary>
        /// True when the named flag is currently set.
        /// </summary>
        public bool Option(string option)
        {
            return tutorialOptions.Contains(option);
        }

        public bool Active
        {
            get
            {
                return active;
            }
        }
        public TutorialEvents TutorialEvents
        {
            get
            {
                return controller.TutorialEvents;
            }
        }

        /// <summary>
        /// Only replaces the states and forgets the active one; the active flag and any options
        /// already set are left as they are.
        /// </summary>
        public void Init(List<TutorialStateDef> states)
        {
            this.states = states;
            activeState = null;
            activeStateStarted = false;
        }

        /// <summary>
        /// The layout hook lets a state that starts before the UI is laid out get its UI once
        /// layout finishes.
        /// </summary>
        public void Start()
        {
            controller.GameScreen.UIController.OnInitialLayoutComplete += InitialUILayoutComplete;

            var extraOptions = new HashSet<string>();
            // if we are a legacy player then just start the timers
            if (!controller.UserData.IsNewGame)
            {
                waitTimerComplete = true;
                tutorialDialogClosed = true;
                blockerClicked = true;
            }
            // Walks the states in order until it finds the first unfinished one.
            foreach (var state in states)
            {

                // Requires a non-empty list because CheckConditions returns true for an empty one,
                // which would skip every state. Options from a skipped state are not collected.
                if (state.SkipConditions.Count > 0 && CheckConditions(state.SkipConditions))
                {
                    continue;
                }

                // An empty DoneConditions list counts as done, so such a state is passed over
                // here.
                if (!CheckConditions(state.DoneConditions))
                {
                    active = true;
                    // Applies the net option changes of all finished states before entering this
                    // one. For example, if state 0 adds "hide_extra_ui" and state 1 removes it,
                    // nothing is applied when state 2 starts.
                    foreach (var option in extraOptions)
                    {
                        AddOption(option);
                    }

                    SetTutorialState(state);
                    break;
                }

                // A finished state contributes its additions first and then its removals, matching
                // the order SetTutorialState uses.
                extraOptions.AddRange(state.AddOptions);
                extraOptions.RemoveRange(state.RemoveOptions);
                // tutorial is done, continue
            }
            // No unfinished state was found, so the tutorial is recorded as done and active stays
            // false.
            if (!active)
            {
                controller.UserData.StatHandler.ForcedTutorialDone = true;
            }
        }

        /// <summary>
        /// Runs once and then unsubscribes. It sets up the state's UI only if StartActiveState
        /// already ran and had to defer that step.
        /// </summary>
        private void InitialUILayoutComplete()
        {
            controller.GameScreen.UIController.OnInitialLayoutComplete -= InitialUILayoutComplete;
            if (activeState != null && activeStateStarted)
            {
                SetupTutorialStateUI();
            }
        }

        /// <summary>
        /// Applies the state's option changes at entry, even before its start conditions hold. If
        /// the start conditions already hold, StartActiveState runs before this method returns.
        /// </summary>
        private void SetTutorialState(TutorialStateDef state)
        {
            active = true;
            activeState = state;
            activeStateStarted = false;

            AddOptions(state.AddOptions);
            RemoveOptions(state.RemoveOptions);

            WaitForConditionsOr(state.StartConditions, StartActiveState);
        }

        /// <summary>
        /// The start-condition listeners are removed first so they cannot call StartActiveState
        /// again.
        /// </summary>
        private void StartActiveState()
        {
            ClearConditionListeners();

            activeStateStarted = true;

            // Actions run before any UI is shown. If layout is not complete, SetupTutorialStateUI
            // runs later from InitialUILayoutComplete.
            RunActions(activeState.Actions);
            if (controller.GameScreen.UIController.InitialLayoutComplete)
            {
                SetupTutorialStateUI();
            }

            if (activeState.PauseGame)
            {
                // Paired with the resume in ClearState, which checks the same PauseGame flag.
                controller.EnablePauseTimer(false);
                controller.Pause(true);
            }

            // If the done conditions already hold, FinishActiveState runs here at once and can
            // move straight into the next state.
            WaitForConditionsOr(activeState.DoneConditions, FinishActiveState);
        }

        /// <summary>
        /// Builds the visible parts of the active state: dialog, blockers, allowed UI cutouts, the
        /// pointer arrow and the formation arrows.
        /// </summary>
        private void SetupTutorialStateUI()
        {
            if (activeState.DialogText != null)
            {
                tutorialDialog.Init(activeState.DialogText,
                    new Color(1f, 0.902f, 0.251f),
                    activeState.DialogSizeX, activeState.DialogSizeY);

                // Bounds passed to GetPosition: from the wizard space on the left to the screen
                // width minus the dialog width, and from 50 below the top to 50 above the bottom.
                // For example, with a 720 high screen and a 200 high dialog, y may run from 50 to
                // 470.
                var left = tutorialDialog.LeftBorderWizardSpace;
                var right = GameSettings.ScreenWidth - tutorialDialog.CurrentWidth;
                var top = 50f;
                var bottom = GameSettings.ScreenHeight - tutorialDialog.CurrentHeight - 50;

                tutorialDialog.X = activeState.DialogX.GetPosition<float>(GameSettings.ScreenWidth, left, right, tutorialDialog.CurrentWidth);
                tutorialDialog.Y = activeState.DialogY.GetPosition<float>(GameSettings.ScreenHeight, top, bottom, tutorialDialog.CurrentHeight);

                if (activeState.ShowCloseButton)
                {
                    if (activeState.CloseButtonWaitTimer.HasValue)
                    {
                        tutorialDialog.ShowCloseButton(activeState.CloseButtonWaitTimer.Value);
                    }
                    else
                    {
                        tutorialDialog.ShowCloseButton();
                    }
                }

                tutorialDialog.Show(activeState.PopWizard);
            }

            // The blocker is only activated when the state lists blockers; ClearState deactivates
            // it in every case.
            if (activeState.Blockers.Count > 0)
            {
                controller.TutorialBlocker.Activate(activeState.Blockers);
            }

            foreach (var clip in activeState.AllowedUI)
            {
                AllowUI(clip);
            }

            // The arrow waits in the queue if its target is not on screen yet, and AddArrow shows
            // it when the clip is announced.
            if (activeState.ArrowTarget.HasValue)
            {
                WaitForClip(activeState.ArrowTarget.Value.Name, activeState.ArrowTarget.Value.Params, AddArrow, true);
            }

            // The arrow container is inserted as child 0 of the character layer.
            if(activeState.FormationArrows.Count > 0) {
                arrowContainer.SetGameObjectName("FORMATION_ARROW_TUTORIAL!");
                controller.GameScreen.CharacterLayer.addChildAt(arrowContainer, 0);

                foreach(var arrowDef in activeState.FormationArrows) {
                    var from = controller.Formation.Slots[arrowDef.From];
                    var to = controller.Formation.Slots[arrowDef.To];
                    // Slot pairs that have no slot object at either end are skipped.
                    if(from == null || to == null) {
                        continue;
                    }
                    // Refreshes both slots' transforms before their global positions are read and
                    // converted into the container's local space.
                    from.ForceUnityMatrixUpdate();
                    to.ForceUnityMatrixUpdate();

                    var fromPos = arrowContainer.GlobalToLocal(from.GetSourceLocationGlobal());
                    var toPos = arrowContainer.GlobalToLocal(to.GetTargetLocationGlobal());

                    // A drawable fresh from the pool has no mesh, so Init runs only the first time
                    // that drawable is used.
                    var arrow = arrowPool.GetNextObject();
                    if(!arrow.HasMesh) {
                        arrow.Init(30f);
                    }
                    arrow.ColorLayer.Tint = FORMATION_ARROW_COLOR;
                    activeArrows.Add(arrow);
                    arrowContainer.AddComponent(arrow);
                    arrow.DoArrowCalculations(fromPos, toPos);

                    // Add circles
                    var circleDrawable = circlePool.GetNextObject();
                    if (!circleDrawable.HasMesh)
                    {
                        circleDrawable.Init(30f, 4f);
                        circleDrawable.Create(Color.white);
                    }
                    circleDrawable.ColorLayer.Tint = FORMATION_ARROW_COLOR;
                    activeCircles.Add(circleDrawable);
                    arrowContainer.AddComponent(circleDrawable);
                    circleDrawable.X = (float) fromPos.x;
                    circleDrawable.Y = (float) fromPos.y - 1;
                }
            }
        }

        /// <summary>
        /// ClearState does not null activeState, so the state's Analytics and Index can still be
        /// read after it.
        /// </summary>
        private void FinishActiveState()
        {
            ClearState();

			controller.UserData.ForceSave(null, false);

            if(activeState.Analytics != null) {
                controller.UserData.AnalyticsHandler.SendTutorialStepEndEvent(activeState.Analytics);
            }
            // Moves to the next list entry, or ends the tutorial as completed after the last one.
            // For example, with 5 states, finishing Index 3 enters states[4], and finishing Index
            // 4 calls TutorialFinished.
            if (activeState.Index + 1 < states.Count)
            {
                SetTutorialState(states[activeState.Index + 1]);
            }
            else
            {
                TutorialFinished(true);
            }
        }

        /// <summary>
        /// Undoes everything that SetupTutorialStateUI and the condition listeners set up for the
        /// active state; options are left untouched.
        /// </summary>
        private void ClearState()
        {
            // No more handling clips that don't exist
            // If a clip doesn't exist we do nothing (no arrows, no allowedUIs)
            clipWaiters.Clear();

            // Entries without a special handler need no clearing here, because their cutouts are
            // removed when the blocker is deactivated.
            foreach (var clip in activeState.AllowedUI)
            {
                if (specialUIHandlers.ContainsKey(clip.Name))
                {
                    var handler = specialUIHandlers[clip.Name];
                    if (handler.ClearUI != null)
                    {
                        specialUIHandlers[clip.Name].ClearUI(clip);
                    }
                }
            }

            ClearConditionListeners();

            controller.TutorialBlocker.Deactivate();
            // Mirrors the pause made in StartActiveState for the same state.
            if (activeState.PauseGame)
            {
                controller.EnablePauseTimer(true);
                controller.Resume(true);
            }
            tutorialDialog.Hide();
            
            if (tutorialArrow.Active)
            {
                tutorialArrow.Hide();
            }
            // Detaches the formation container first, then returns every arrow and circle to its
            // pool so the next state starts with empty lists.
            if (arrowContainer.Parent != null)
            {
                arrowContainer.Parent.removeChild(arrowContainer);
            }
            foreach (var arrowDrawable in activeArrows)
            {
                arrowContainer.RemoveComponent(arrowDrawable);
                arrowPool.ReturnObject(arrowDrawable);
            }
            activeArrows.Clear();
            foreach (var circle in activeCircles)
            {
                arrowContainer.RemoveComponent(circle);
                circlePool.ReturnObject(circle);
            }
            activeCircles.Clear();
        }

        /// <summary>
        /// Removes every option that is still set. ToList takes a copy because RemoveOption changes
        /// the set while the loop runs.
        /// </summary>
        private void TutorialFinished(bool wasCompleted)
        {
            active = false;
            controller.UserData.StatHandler.ForcedTutorialDone = wasCompleted;
            RemoveOptions(tutorialOptions.ToList());

            // Tutorial is done, so save all our UserData
            if (wasCompleted)
            {
                controller.UserData.ForceSave();                
            }

            // Fires on both completion and cancellation; wasCompleted only changes the saved flag
            // and whether a save is forced.
            controller.TutorialEvents.FireTutorialFinished();
        }

        /// <summary>
        /// Does nothing if no state is running. Otherwise it clears the active state and finishes
        /// as not completed, with option-removed events suppressed while it runs.
        /// </summary>
        public void CancelTutorial()
        {
            if (active)
            {
                tearingDown = true;

                ClearState();
                TutorialFinished(false);

                tearingDown = false;
            }
        }

        /// <summary>
        /// A later call with the same name replaces the earlier handler.
        /// </summary>
        private void AddSpecialUIHandler(string name, Action<TutorialStateDef.NameAndParams> allowUI, Action<TutorialStateDef.NameAndParams> clearUI)
        {
            specialUIHandlers[name] = new SpecialUIHandler() {Name = name, AllowUI = allowUI, ClearUI = clearUI};
        }

        /// <summary>
        /// Params[0] and Params[1] must be integer strings; they are passed to SetForcedDrag
        /// unchanged.
        /// </summary>
        private void SetForceDrag(TutorialStateDef.NameAndParams ui)
        {
            controller.Formation.SetForcedDrag(int.Parse(ui.Params[0]), int.Parse(ui.Params[1]));
        }

        private void ClearForceDrag(TutorialStateDef.NameAndParams ui)
        {
            controller.Formation.ClearForcedDrag();
        }

        /// <summary>
        /// Callback for WaitForClip that points the tutorial arrow at the found clip, using the
        /// direction and circling set by the active state.
        /// </summary>
        private void AddArrow(string clipName, Drawable clip, Rect? rect)
        {
            tutorialArrow.Show(activeState.ArrowDirection, clipName, clip, rect, activeState.TargetIsCircled);
        }

        /// <summary>
        /// A special handler takes priority over a clip lookup. Without one, the named clip becomes
        /// a cutout in the blocker as soon as it is found.
        /// </summary>
        private void AllowUI(TutorialStateDef.NameAndParams clip)
        {
            if (specialUIHandlers.ContainsKey(clip.Name))
            {
                var handler = specialUIHandlers[clip.Name];
                if (handler.AllowUI != null)
                {
                    specialUIHandlers[clip.Name].AllowUI(clip);
                }
            }
            else
            {
                WaitForClip(clip.Name, clip.Params, AllowUIClip, true);
            }
        }

        private void AllowUIClip(string clipName, Drawable clip, Rect? rect)
        {
            controller.TutorialBlocker.AddCutoutFromClip(clipName, clip, rect);
        }


        /// <summary>
        /// Looks up a UI element by name and params. If found, it calls the callback at once and
        /// returns true. If not, it can queue a retry that NewTutorialClipAvailable runs when any
        /// name in searchNames is announced. Unknown names never match and are only queued.
        /// </summary>
        private bool WaitForClip(string clipName, string[] clipParams, Action<string, Drawable, Rect?> clipFoundCallback, bool addToWaiters, List<ClipWaitInfo> alsoAddTo = null)
        {
            // clip is null if it couldn't be found on clip name or params
            // if the name is valid, but the params fail (like if the hero isnt on screen),
            // add some clip names to the search list so we can retry the search when those are available
            Drawable clip = null;
            // Optional region passed to the callback; it stays null unless a case below sets it.
            Rect? rect = null;
            // also init the search names with the given name
            var searchNames = new HashSet<string>();
            searchNames.Add(clipName);

            switch (clipName)
            {
                case "hero_portrait":
                    {
                        var heroPortrait = uiController.BottomBar.HeroPanel.GetHeroPortrait(int.Parse(clipParams[0]));
                        if (heroPortrait != null)
                        {
                            clip = heroPortrait;
                            // Pads the portrait 10 to the left and top and adds 60 to the height.
                            // For a 100 by 80 portrait this gives the rect (-10, -10, 120, 140).
                            rect = new Rect(-10, -10, heroPortrait.RequestedWidth + 20, heroPortrait.RequestedHeight + 60);
                        }
                        
                        break;
                    }
                case "upgrade_button":
                    {
                        clip = uiController.BottomBar.HeroPanel.GetUpgradeButton(int.Parse(clipParams[0]), int.Parse(clipParams[1]));
                        break;
                    }
                case "level_up_button":
                    {
                        clip = uiController.BottomBar.HeroPanel.GetLevelUpButton(int.Parse(clipParams[0]));
                        break;
                    }
                case "hero_info":
                    {
                        var heroID = int.Parse(clipParams[0]);
                        var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                        // Matches only once the info dialog's show animation is done and it is
                        // showing the requested hero ID.
                        if (heroInfo != null && heroInfo.ShowAnimationDone && heroInfo.Hero.Def.ID == heroID)
                        {
                            clip = heroInfo;
                        }
                        break;
                    }
                case "hero_info_upgrade_button":
                    {
                        var upgradeID = int.Parse(clipParams[0]);
                        var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                        if (heroInfo != null && heroInfo.ShowAnimationDone)
                        {
                            clip = heroInfo.GetUpgradeButton(upgradeID);
                        }
                        else
                        {
                            // if we didnt find the clip add "hero_info" to the list of search terms
                            // that if it exists we should try to find this clip again
                            searchNames.Add("hero_info");
                        }
                        break;
                    }
                case "hero_info_upgrade_confirm":
                    {
                        var upgradeID = int.Parse(clipParams[0]);
                        var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                        if (heroInfo != null && heroInfo.ShowAnimationDone)
                        {
                            // Matches only when the details pane shows this exact upgrade and its
                            // buy button is enabled; otherwise clip stays null.
                            if (heroInfo.UpgradeDetails.UpgradeDef != null && heroInfo.UpgradeDetails.UpgradeDef.ID == upgradeID && heroInfo.UpgradeDetails.BuyButton.Enabled)
                            {
                                clip = heroInfo.UpgradeDetails.BuyButton;
                            }
                        }
                        else
                        {
                            // if we didnt find the clip add "hero_info" to the list of search terms
                            // that if it exists we should try to find this clip again
                            searchNames.Add("hero_info");
                        }
                        break;
                    }

                case "next_area_arrow":
                    {
                        // The arrow counts as present only while it is attached to a parent.
                        if (uiController.TopBar.NextAreaArrow.Parent != null)
                        {
                            clip = uiController.TopBar.NextAreaArrow;
                        }
                        break;
                    }
                case "ground":
                    {
                        clip = controller.Area.AreaClickRegion;
                        break;
                    }
                case "clk_damage_display":
                    {
                        clip = uiController.TopBar.DPSDisplay.GetClickDamageText();
                        break;
                    }
                case "dps_display":
                    {
                        clip = uiController.TopBar.DPSDisplay.GetDPSText();
                        break;
                    }
                case "tutorial_close_button":
                    {
                        // The close button counts only when both the dialog and the button are
                        // attached.
                        if (tutorialDialog.HasParent && tutorialDialog.CloseButton.HasParent)
                        {
                            clip = tutorialDialog.CloseButton;
                        }
                        break;
                    }
                case "formation_slot":
                    {
                        clip = controller.Formation.Slots[int.Parse(clipParams[0])];
                        // Formation slots always get a fixed 64 by 64 region.
                        rect = new Rect(0f, 0f, 64, 64);
                        break;
                    }
                case "quest_display":
                {
                    var icon = uiController.TopBar.QuestDisplay.QuestIcon;
                    clip = icon;
                    rect = new Rect(0, 0, icon.MaxWidth, icon.MaxHeight);
                    break;
                }
            }

            if (clip == null)
            {
                // Only callers that pass addToWaiters queue a retry. alsoAddTo lets a caller keep
                // its own record of the waits it added, so it can remove them later.
                if (addToWaiters)
                {
                    var waitInfo = new ClipWaitInfo() { SearchNames = searchNames, ClipName = clipName, ClipParams = clipParams, Callback = clipFoundCallback };
                    clipWaiters.Add(waitInfo);
                    if (alsoAddTo != null)
                    {
                        alsoAddTo.Add(waitInfo);
                    }
                }
                return false;
            }

            if (clipFoundCallback != null)
            {
                clipFoundCallback(clipName, clip, rect);
            }
            return true;
        }

        /// <summary>
        /// Retries every queued lookup whose search names include the announced name and removes
        /// the ones that succeed.
        /// </summary>
        private void NewTutorialClipAvailable(string name)
        {
            var done = new List<ClipWaitInfo>();
            // Iterates over a copy because a callback can move the tutorial on, and ClearState
            // then clears clipWaiters or new waiters are added during the loop.
            foreach (var waitInfo in clipWaiters.ToList())
            {
                if (waitInfo.SearchNames.Contains(name) && WaitForClip(waitInfo.ClipName, waitInfo.ClipParams, waitInfo.Callback, false))
                {
                    done.Add(waitInfo);
                }
            }
            clipWaiters.RemoveRange(done);
        }

        /// <summary>
        /// Runs one named action; names not listed here do nothing.
        /// </summary>
        private void RunAction(TutorialStateDef.NameAndParams action)
        {

            switch (action.Name)
            {
                case "do_finger_animation":
                    {
                        controller.Formation.DoFingerDragAnimation(int.Parse(action.Params[0]), int.Parse(action.Params[1]));
                        break;
                    }
                case "spawn_treasure_monster":
                    {
                        // Param 0 is parsed as an invariant-culture double and wrapped in a
                        // one-element list. Param 1 is optional and defaults to 0, so "2.5" alone
                        // passes [2.5] and 0.
                        controller.Area.SetNextWaveToSpawnTreasureMonsters(double.Parse(action.Params[0], System.Globalization.CultureInfo.InvariantCulture).ToSingleEnumerable().ToList(),
                            action.Params.Length > 1 ? int.Parse(action.Params[1]) : 0);
                        break;
                    }
                case "close_hero_info_dialog":
                    {
                        var heroInfo = (HeroInfoDialogPanel)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.HeroInfoDialogPanel", DialogManager.UseLayer.Dialogs);
                        if (heroInfo != null && heroInfo.ShowAnimationDone)
                        {
                            heroInfo.CloseClicked();
                        }
                        break;
                    }
                case "open_condensed_dps":
                    {
                        var dpsDisplay = uiController.TopBar.DPSDisplay as CondensedDpsDisplay;
                        if (dpsDisplay != null)
                        {
                            dpsDisplay.ShowDetailedDpsDisplay(true);
                        }
                        break;
                    }
                case "hide_condensed_dps":
                    {
                        var dpsDisplay = uiController.TopBar.DPSDisplay as CondensedDpsDisplay;
                        if (dpsDisplay != null)
                        {
                            dpsDisplay.HideDetailedDpsDisplay(false);
                        }
                        break;
                    }
				case "highlight_slot": {
					controller.Formation.Slots[int.Parse(action.Params[0])].ShowFormationCircle(true, true);
					break;
				}
                case "show_next_area":
                {
                    uiController.TopBar.ShowNextAreaArrow();
                    uiController.TopBar.ShowAreaCompleteText();
                    break;
                }
                case "force_display_update":
                {
                    controller.ActiveCampaignData.ForceDisplayValuesUpdate();
                    break;
                }
            }
        }

        private void RunActions(List<TutorialStateDef.NameAndParams> actions)
        {
            foreach (var action in actions)
            {
                RunAction(action);
            }
        }

        public AreaLevel FakeArea
        {
            get
            {
                return fakeArea;
            }
        }

        /// <summary>
        /// Does nothing if the option is already set, so each option's side effects and its added
        /// event happen at most once until it is removed.
        /// </summary>
        public void AddOption(string option)
        {
            if (!tutorialOptions.Contains(option))
            {
                tutorialOptions.Add(option);

                // Builds a stand-alone area with a tutorial quest of one item. If
                // "fake_quest_completed" is already set, the quest is filled right away, so the
                // two options can be added in either order.
                if (option == "fake_quest")
                {
                    var def = new AreaDef();
                    def.BaseQuestDesc = "Complete the Tutorial";
                    def.BaseQuestAmount = 1;
                    def.QuestItemName = "Tutorials Completed";
                    def.QuestItemGraphic = 1585;
                    def.QuestType = AreaDef.QuestTypes.Tutorial;
                    fakeArea = new AreaLevel(controller.ActiveCampaignData, def, 0, 1);
                    if (Option("fake_quest_completed"))
                    {
                        fakeArea.AddQuestProgress(controller, fakeArea.QuestRemaining, false);
                    }
                }

                // Needs fakeArea to exist, which is the case only while "fake_quest" is set.
                if (option == "fake_quest_completed")
                {
                    fakeArea.AddQuestProgress(controller, fakeArea.QuestRemaining, false);
                }

                if (option == "hide_extra_ui")
                {
                    uiController.BottomBar.HideTabs();
                    uiController.BottomBar.HideLevelMultiplierSelector();
                    uiController.TopBar.QuickMenu.HideExtraButtons();
                    uiController.TopBar.HideObjectiveDisplay();
                    uiController.HideAdBuffDisplay();
                }

                if (option == "hide_areas")
                {
                    uiController.TopBar.HideMapDisplay();
                }

                controller.TutorialEvents.FireTutorialOptionAdded(option);
            }
        }

        /// <summary>
        /// Reverses the UI changes that AddOption made for the same option; an option that is not
        /// set is ignored.
        /// </summary>
        public void RemoveOption(string option)
        {
            if (tutorialOptions.Contains(option))
            {
                tutorialOptions.Remove(option);
                if (option == "fake_quest")
                {
                    fakeArea = null;
                }

                if (option == "hide_extra_ui")
                {
                    uiController.BottomBar.ShowTabs();
                    uiController.BottomBar.ShowLevelMultiplierSelector();
                    uiController.TopBar.QuickMenu.ShowExtraButtons();
                    uiController.TopBar.ShowObjectiveDisplay();
                    uiController.ShowAdBuffDisplay();
                }

                if (option == "hide_areas")
                {
                    uiController.TopBar.ShowMapDisplay();
                }

                // Skipped while CancelTutorial is tearing down.
                if (!tearingDown)
                {
                    controller.TutorialEvents.FireTutorialOptionRemoved(option);
                }
            }
        }

        private void AddOptions(List<string> options)
        {
            foreach (var option in options)
            {
                AddOption(option);
            }
        }

        private void RemoveOptions(List<string> options)
        {
            foreach (var option in options)
            {
                RemoveOption(option);
            }
        }

        /// <summary>
        /// Completes when every condition in the list holds, checking once now and again whenever a
        /// listener fires. The three flags are reset first, so a dialog close or click from an
        /// earlier wait cannot satisfy this one.
        /// </summary>
        private void WaitForConditionsOr(List<TutorialStateDef.NameAndParams> conditions, System.Action completeAction)
        {
            waitTimerComplete = false;
            tutorialDialogClosed = false;
            blockerClicked = false;

            // if the conditions aren't already met, setup to re-check them
            if (!CheckConditions(conditions))
            {
                // Listeners are set up only when the check fails now; they are cleared again by
                // StartActiveState or ClearState.
                SetupConditionListeners(conditions);
            }
            // otherwise, just do the action
            else
            {
                completeAction();
            }
        }

        /// <summary>
        /// An empty list returns true; otherwise the first failing condition stops the check.
        /// </summary>
        private bool CheckConditions(List<TutorialStateDef.NameAndParams> conditions)
        {
            if (conditions.Count == 0)
            {
                return true;
            }
            foreach (var condition in conditions)
            {
                if (!CheckCondition(condition))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Evaluates one condition against current game state or the event flags. Unknown names
        /// return false.
        /// </summary>
        private bool CheckCondition(TutorialStateDef.NameAndParams condition)
        {
            switch (condition.Name)
            {
                case "tutorial_closed":
                {
                    return tutorialDialogClosed;
                }
                case "wait":
                {
                    return waitTimerComplete;
                }
                case "click_to_close":
                {
                    return blockerClicked;
                }
                case "monsters_killed":
                {
                    return controller.UserData.StatHandler.MonsterKills >= int.Parse(condition.Params[0]);
                }
                case "hero_level_available":
                {
                    var hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    var level = int.Parse(condition.Params[1]);

                    // If we're exceeding the level, pass it
                    // Or if its the next level available, make sure we've got enough gold to do it
                    if (hero.Level >= level || controller.ActiveCampaignData.Gold >= hero.GetCostOfLevelUpAtLevel(level - 1))
                    {
                        return true;
                    }

                    break;
                }
                case "hero_level":
                {
                    var hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    var level = int.Parse(condition.Params[1]);
                    if (hero.Level >= level)
                    {
                        return true;
                    }
                    break;
                }
                case "hero_upgrade_available":
                {
                    var hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    var upgradeID = int.Parse(condition.Params[1]);
                    var def = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeID);
                    // Passes once the upgrade is bought or can currently be bought.
                    if (hero.IsUpgradePurchased(upgradeID) || hero.CanPurchaseUpgrade(upgradeID))
                    {
                        return true;
                    }
                    break;
                }
                case "hero_has_upgrade":
                {
                    var hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                    var upgradeID = int.Parse(condition.Params[1]);
                    var def = CrusadersGameDataSet.Instance.GetUpgradeDefByID(upgradeID);
                    if (hero.IsUpgradePurchased(upgradeID))
                    {
                        return true;
                    }
                    break;
                }
                case "hero_info":
                case "hero_info_upgrade_confirm":
                {
                    // Reuses the clip lookup without a callback or queue, so it only tests whether
                    // the dialog element is present right now.
                    if (WaitForClip(condition.Name, condition.Params, null, false))
                    {
                        return true;
                    }
                    break;
                }
                case "hero_in_slot":
                    {
                        var hero = controller.UserData.HeroHandler.GetHeroByID(int.Parse(condition.Params[0]));
                        // Requires the hero to exist, not be benched and sit in the given slot ID.
                        if (hero != null && !hero.Benched && hero.SlotID == int.Parse(condition.Params[1]))
                        {
                            return true;
                        }
                        break;
                    }
                case "current_area":
                {
                    var level = int.Parse(condition.Params[0]);
                    // Passes only on an exact match with the current area's level, not at later
                    // areas.
                    if (controller.ActiveCampaignData.CurrentArea.Level == level)
                    {
                        return true;
                    }
                    break;
                }
            }
            return false;
        }

        private void SetupConditionListeners(List<TutorialStateDef.NameAndParams> conditions)
        {
            foreach (var condition in conditions)
            {
                SetupConditionListener(condition);
            }
        }

        /// <summary>
        /// Each condition is recorded before its switch, so ClearConditionListener later runs once
        /// for every call made here. "tutorial_closed" needs no subscription because the dialog's
        /// OnClose already leads to TutorialDialogClosed.
        /// </summary>
        private void SetupConditionListener(TutorialStateDef.NameAndParams condition)
        {
            activeConditionListeners.Add(condition);
            switch (condition.Name)
            {
                case "wait":
                {
                    // The duration is parsed with the invariant culture, so "1.5" reads the same
                    // under every locale.
                    waitTimer.Start(float.Parse(condition.Params[0], System.Globalization.CultureInfo.InvariantCulture), WaitTimerDone, false);
                    break;
                }
                case "click_to_close":
                {
                    controller.TutorialBlocker.Events.ContainerMouseClick += BlockerClicked;
                    break;
                }
                case "monsters_killed":
                {
                    controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;
                    break;
                }
                case "hero_level_available":
                case "hero_upgrade_available":
                {
                    controller.ActiveCampaignData.EventDispatcher.GoldChanged += GoldConditionChanged;
                    break;
                }
                case "hero_level":
                case "hero_has_upgrade":
                {
                    controller.ActiveCampaignData.EventDispatcher.HeroChanged += HeroConditionChanged;
                    break;
                }
                case "hero_in_slot":
                {
                        // Slot changes reuse HeroConditionChanged because that handler ignores its
                        // arguments.
                        controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroConditionChanged;
                        break;
                }
                case "current_area":
                {
                    controller.ActiveCampaignData.EventDispatcher.AreaChanged += AreaConditionChanged;
                    break;
                }
                case "hero_info":
                case "hero_info_upgrade_confirm":
                {
                    // If the element is already present, ConditionUIAvailable runs right away and
                    // re-checks the state while the listeners are still being set up. Otherwise
                    // the queued wait is also recorded in conditionUIWaiters.
                    WaitForClip(condition.Name, condition.Params, ConditionUIAvailable, true, conditionUIWaiters);
                    break;
                }
            }
        }

        /// <summary>
        /// Unsubscribes every recorded condition and drops the UI-condition lookups from
        /// clipWaiters, so only lookups for arrows and allowed UI remain queued.
        /// </summary>
        private void ClearConditionListeners()
        {
            foreach (var condition in activeConditionListeners)
            {
                ClearConditionListener(condition);
            }
            clipWaiters.RemoveRange(conditionUIWaiters);
            activeConditionListeners.Clear();
        }

        /// <summary>
        /// Must mirror SetupConditionListener case by case so that every subscription is removed.
        /// "hero_info" needs nothing here because its queued lookup is dropped by the caller.
        /// </summary>
        private void ClearConditionListener(TutorialStateDef.NameAndParams condition)
        {
            switch (condition.Name)
            {
                case "wait":
                {
                    waitTimer.Stop();
                    break;
                }
                case "click_to_close":
                {
                    controller.TutorialBlocker.Events.ContainerMouseClick -= BlockerClicked;
                    break;
                }
                case "monsters_killed":
                {
                    controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
                    break;
                }
                case "hero_level_available":
                case "hero_upgrade_available":
                {
                    controller.ActiveCampaignData.EventDispatcher.GoldChanged -= GoldConditionChanged;
                    break;
                }
                case "hero_level":
                case "hero_has_upgrade":
                {
                    controller.ActiveCampaignData.EventDispatcher.HeroChanged -= HeroConditionChanged;
                    break;
                }
                case "hero_in_slot":
                {
                    controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= HeroConditionChanged;
                    break;
                }
                case "current_area":
                {
                    controller.ActiveCampaignData.EventDispatcher.AreaChanged -= AreaConditionChanged;
                    break;
                }
            }
        }

        /// <summary>
        /// This handler and the event handlers below ignore their arguments and re-check the whole
        /// active condition list.
        /// </summary>
        private void ConditionUIAvailable(string clipName, Drawable clip, Rect? rect)
        {
            ConditionDone();
        }

        private void AreaConditionChanged(ActiveCampaignData d, AreaLevel e)
        {
            ConditionDone();
        }

        private void HeroConditionChanged(ActiveCampaignData d, Hero e)
        {
            ConditionDone();
        }

        private void GoldConditionChanged(ActiveCampaignData d, double e)
        {
            ConditionDone();
        }

        private void MonsterKilled(ActiveCampaignData d, MonsterDef def, Monster.MonsterDamageType damage)
        {
            ConditionDone();
        }

        private void ConditionDone()
        {
            CheckActiveStateConditions();
        }

        /// <summary>
        /// Tests the done conditions once the state has started and the start conditions before
        /// that. This can move the tutorial forward from inside an event handler.
        /// </summary>
        private void CheckActiveStateConditions()
        {
            if (activeStateStarted)
            {
                if (CheckConditions(activeState.DoneConditions))
                {
                    FinishActiveState();
                }
            }
            else
            {
                if (CheckConditions(activeState.StartConditions))
                {
                    StartActiveState();
                }
            }
        }

        /// <summary>
        /// The flag stays set until the next WaitForConditionsOr resets it.
        /// </summary>
        private void WaitTimerDone()
        {
            waitTimerComplete = true;
            CheckActiveStateConditions();
        }

        private void TutorialDialogClosed()
        {
            tutorialDialogClosed = true;
            CheckActiveStateConditions();
        }

        private void BlockerClicked(Drawable blocker)
        {
            blockerClicked = true;
            CheckActiveStateConditions();
        }

        /// <summary>
        /// Compares by name against the state list, returning false for an unknown name. Because
        /// activeState is kept after the tutorial finishes, every known name counts as reached
        /// afterwards.
        /// </summary>
        public bool AtOrPastState(string stateName)
        {
            foreach (var state in states)
            {
                if (state.Name == stateName)
                {
                    return state.Index <= activeState.Index;
                }
            }
            return false;
        }
        /// <summary>
        /// A nesting count. Only the first pause hides the tutorial UI and only the matching last
        /// resume shows it again.
        /// </summary>
        private int pauseForDialog;

        public bool PausedForDialog
        {
            get
            {
                return pauseForDialog > 0;
            }
        }

        public void PauseForDialog()
        {
            pauseForDialog++;
            if (pauseForDialog == 1)
            {
                controller.TutorialBlocker.Paused = true;
                tutorialArrow.Visible = false;
                tutorialDialog.Visible = false;
            }
        }

        /// <summary>
        /// Extra resume calls after the count reaches zero are ignored.
        /// </summary>
        public void ResumeAfterDialog()
        {
            if (pauseForDialog > 0)
            {
                pauseForDialog--;
                if (pauseForDialog == 0)
                {
                    controller.TutorialBlocker.Paused = false;
                    tutorialArrow.Visible = true;
                    tutorialDialog.Visible = true;
                }
            }
        }
    }
}
