/*
 * Runs the dialog for finishing one or more missions. The dialog shows a mission's name, its
 * success odds and a locked reward. When the player completes it, the dialog sends the completion
 * request and plays a white window flash. It stamps the result only after both the flash and the
 * result callback have finished. A success then flashes the lock away and shows the reward: gold
 * text, an enchantment panel, a loot icon, or fanned-out chest cards for recipes and materials. A
 * failure shakes the lock and lists injured heroes. When given a list of missions, Skip and Next
 * step through it by index, and each step calls Show again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Engine.Core;
using Engine.Display;
using Engine.Dialogs;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.Defs;
using CrusadersGame.User;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.Missions
{
    public class CompleteMissionDialog : Dialog
    {
        /// <summary>
        /// Position of the current mission in missionsQueue, set by Show through IndexOf, so it is
        /// -1 when the mission is not in the list.
        /// </summary>
        private int index;
        /// <summary>
        /// Missions to step through with Skip/Next; null when the dialog is showing a single
        /// mission, in which case Skip simply hides.
        /// </summary>
        private List<MissionDef> missionsQueue;

        /// <summary>
        /// True once the completion callback has arrived for the current mission; it switches the
        /// green button from "complete" to "next/done". Show resets it to false.
        /// </summary>
        private bool completed;
        private bool successful;
        private MissionDef def;
        /// <summary>
        /// Loot granted by a loot reward; when set, it takes precedence over rewardTooltipString in
        /// the reward tooltip. MissionCompleted clears it before results are read.
        /// </summary>
        private LootDef lastAwardedLoot;
        private CrusadersGameController controller;
        private List<Hero> crusadersOnMission;
        private String rewardTooltipString = String.Empty;
        private ToolTipData tooltipData;

        public Drawable background = new Drawable("UIPhone_GeneralBackground");
        public MissionCompleteResultStamp resultGraphic = new MissionCompleteResultStamp();
        public Drawable titleBackground = new Drawable("UIPhone_Event_DarkBox");
        public Drawable titleText = new Drawable();
        public Drawable readyText = new Drawable();
        public Drawable chanceText = new Drawable();
        public Drawable rewardBG = new Drawable("UIPhone_Event_DarkBox");
        public Drawable rewardIconBG = new Drawable("MissionUI_MissionItem_RewardBox");
        public UniformScaledGraphic rewardIcon = new UniformScaledGraphic(64, 64);
        public Drawable lockIcon = new Drawable("UI_Missions_RewardLock");
        public Drawable lockFlashIcon = new Drawable("UI_Missions_RewardLock");

        public DrawableButton completeButton = new DrawableButton("UI_GenericGreenButton", String.Empty);
        public DrawableButton skipButton = new DrawableButton("UI_GenericRedButton", String.Empty);

        private Drawable rewardText = new Drawable();
        private Drawable rewardTextShadow = new Drawable();

        private EffectGlowBoxFlash windowFlash = new EffectGlowBoxFlash();

        private Drawable resultText = new Drawable();
        private Drawable resultTextShadow = new Drawable();

        public DrawableButton closeButton = new DrawableButton("UIPhone_CloseButton", String.Empty);
        
        /// <summary>
        /// Drives shakeAnimation on lockIcon only while a failure is shown; LockShaked detaches the
        /// drawable again.
        /// </summary>
        private AnimationController lockAnimationController = new AnimationController();
        private AnimationShake shakeAnimation = new AnimationShake();

        public CompleteMissionResultPanel resultsPanel = new CompleteMissionResultPanel();

        private ColoredGameToolTip tooltip = new ColoredGameToolTip();
        /// <summary>
        /// Size of the background panel passed to Layout; the flash effect and stamp position use
        /// it too.
        /// </summary>
        private float width = 500;
        private float height = 300;

        private SimpleTween stampTween = new SimpleTween();
        private SimpleTween lockFlashTween = new SimpleTween();

        /// <summary>
        /// Cards are taken from this pool for card rewards and returned when dismissed; cardRewards
        /// holds the ones still out of the pool, in the order they were added.
        /// </summary>
        private ObjectPool<ChestCard> cardPool = new ObjectPool<ChestCard>();
        private List<ChestCard> cardRewards = new List<ChestCard>();
        private List<Vector3> cardPositions = new List<Vector3>();

        private Drawable cardLayer = new Drawable();
        private DrawableButton cardsDoneButton = new DrawableButton("UIPhone_GenericGreenButton", String.Empty);

        private float titlePadding = 10;

        public CompleteMissionDialog(Drawable parentClip) : base(parentClip)
        {
            // Reserves 180 pixels beyond the 300-pixel background, where Layout places
            // resultsPanel (background height + 10).
            DialogHeight = (int)height + 180;
            background.NineRect = Drawable.DefaultNineRect;
            titleBackground.NineRect = Drawable.DefaultNineRect;
            rewardBG.NineRect = Drawable.DefaultNineRect;

            lockIcon.MouseEnabled = false;
            lockIcon.ScaleX = lockIcon.ScaleY = 1.25f;
            lockFlashIcon.ScaleY = lockFlashIcon.ScaleX = lockIcon.ScaleX;
            titleText.Tint = Color.yellow;
            chanceText.Tint = Color.green;
            resultTextShadow.Tint = Color.black;

            rewardText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_dialog_reward_header"), "Grobold26", "left");
            rewardText.SetTint(new Color(255f / 255f, 220f / 255f, 14f / 255f));
            // The shadow reuses the same header text and is added to the display list before
            // rewardText, so it draws underneath and is offset by one pixel in Layout.
            rewardTextShadow.SetText(rewardText.GetText(), "Grobold26", "left");
            rewardTextShadow.SetTint(new Color(96f / 255f, 29f / 255f, 1f / 255f));

            // Click is wired as well as enter so the tooltip can be opened by tapping;
            // ShowRewardToolTip guards against a duplicate mouse-down subscription.
            rewardIcon.Events.MouseClick += ShowRewardToolTip;
            rewardIcon.Events.MouseEnter += ShowRewardToolTip;
            rewardIcon.Events.MouseExit += HideRewardToolTip;

            completeButton.MatchTextSize = false;
            completeButton.OnClick = CompleteClicked;
            skipButton.MatchTextSize = false;
            skipButton.OnClick = SkipClicked;
            skipButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_skip_button"), "Grobold20", "left");

            closeButton.OnClick = CloseClicked;

            this.addChild(background);
            this.addChild(titleBackground);
            this.addChild(titleText);
            this.addChild(readyText);
            this.addChild(chanceText);
            this.addChild(rewardBG);
            this.addChild(rewardIconBG);
            this.addChild(rewardIcon);
            this.addChild(rewardTextShadow);
            this.addChild(rewardText);
            this.addChild(completeButton);
            this.addChild(skipButton);
            this.addChild(closeButton);
            // Clicking outside the dialog closes it.
            ClickBackgroundToClose = true;

            // The card layer is not added here; DisplayResults attaches it only when there are
            // card rewards.
            cardsDoneButton.SetButtonText("Done", "Grobold14", "left");
            cardLayer.MouseEnabled = true;
            cardLayer.MouseChildren = true;
            cardLayer.Events.MouseClick += ClickedCardLayer;
        }

        private void CloseClicked()
        {
            Hide();
        }

        private void SkipClicked()
        {
            // Advances through the queue, for example with three missions at index 1: Skip moves
            // to 2 and shows the third mission. A further Skip makes index 3, which is not below
            // Count, so the dialog hides.
            index++;
            if (missionsQueue != null &&
                index < missionsQueue.Count)
            {
                var nextDef = missionsQueue[index];
                // Show re-derives index from IndexOf(nextDef), so a mission that appears twice in
                // the queue would jump back to its first occurrence.
                Show(nextDef, controller, missionsQueue);
            }
            else
            {
                Hide();
            }
        }

        private void CompleteClicked()
        {
            // The first press sends the completion request. After the result is in, the same
            // button acts as Next/Done and goes through SkipClicked.
            if (!completed)
            {
                // Disabled until the stamp animation finishes, so the request can't be sent twice.
                // BounceStamp re-enables it on failure and RemoveLock on success.
                completeButton.Enabled = false;
                // Both handshake flags are reset before the request, because StampResult runs only
                // when MarkDone has seen both "flash" and "request".
                flashed = false;
                resultReturned = false;
                // MissionCompleted is the callback that receives the updated mission with its
                // Successful flag and RewardedActions.
                controller.UserData.MissionHandler.CompleteMission(def, MissionCompleted);
                this.FlashWindow();
            }
            else
            {
                SkipClicked();
            }
        }

        private void FlashWindow()
        {
            // The flash plays while the request is pending. Its OnFinish feeds the "flash" half of
            // the handshake.
            this.addChild(windowFlash);
            windowFlash.OnFinish = RemoveFlash;
            windowFlash.Init(0.5f, (int)width, (int)height, Color.white, 30, 33);
            windowFlash.Go();
        }

        /// <summary>
        /// Handshake flags; the first of the two events to arrive waits for the other.
        /// </summary>
        private bool flashed = false;
        private bool resultReturned = false;
        public void RemoveFlash()
        {
            removeChild(windowFlash);
            MarkDone("flash");
        }

        private int cardsToDismiss;

        /// <summary>
        /// Records one half of the handshake by name; any other name only re-checks. The stamp is
        /// triggered the moment both flags are true, whichever arrives last.
        /// </summary>
        private void MarkDone(string type)
        {
            switch (type)
            {
                case "flash":
                    flashed = true;
                    break;
                case "request":
                    resultReturned = true;
                    break;
            }

            if (flashed && resultReturned)
            {
                StampResult();
            }
        }

        private void MissionCompleted(MissionDef def)
        {
            completed = true;
            // Stored for BounceStamp and DisplayResults, which decide between the unlock and shake
            // paths by this value.
            successful = def.Successful;
            lastAwardedLoot = null;

            // Once a result exists, Skip is blocked; moving on goes through the Next/Done button
            // instead.
            skipButton.Enabled = false;

            // The "request" half of the handshake is signalled from the callback given to
            // resultGraphic.Init, not directly here.
            resultGraphic.Init(def.Successful, () =>
            {
                MarkDone("request");
            });
            readyText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("completed_word"), "Grobold20", "left");

            // Next is offered only if a later mission exists. For example, with a queue of 3 at
            // index 1 it says Next, and at index 2 it says Done.
            if (missionsQueue != null &&
                index < missionsQueue.Count - 1)
            {
                completeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_next_button"), "Grobold20", "left");
            }
            else
            {
                completeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_done_button"), "Grobold20", "left");
            }
            
            // Re-laid out because readyText and the button text changed width.
            this.Layout(width, height);
        }

        private void StampResult()
        {
            this.addChild(resultGraphic);
            // The stamp takes the place of the odds text, centred horizontally and just below the
            // title box.
            this.removeChild(chanceText);
            resultGraphic.X = width / 2;
            resultGraphic.Y = titleBackground.Height + 40;
            resultGraphic.ScaleX = resultGraphic.ScaleY = 2f;
            // Scale tweens from 2 down to 0.8 with a quadratic ease-out, giving a "slam" effect.
            // BounceStamp then eases it back up to 1.
            stampTween.Init(delegate(float scale)
            {
                resultGraphic.ScaleY = resultGraphic.ScaleX = scale;
            }, SimpleTween.QuadEaseOut, 2f, 0.8f, 0.50f, false);
            stampTween.OnFinish = BounceStamp;
        }

        private void BounceStamp()
        {
            // OnFinish is set before the second tween starts. On success the lock flashes and
            // unlocks; on failure the chain ends here and the lock shakes at the same time as the
            // bounce.
            if (successful)
            {
                stampTween.OnFinish = FlashLock;
            }
            else
            {
                stampTween.OnFinish = null;
                // On failure the button (now Next/Done) is usable right away, while the shake and
                // injury results play.
                completeButton.Enabled = true;
                ShakeLock();
            }

            stampTween.Init(delegate(float scale)
            {
                resultGraphic.ScaleY = resultGraphic.ScaleX = scale;
            }, SimpleTween.QuadEaseIn, 0.8f, 1f, 0.25f, false);
        }

        private void FlashLock()
        {
            // An additive copy of the lock, placed over the real lock and faded from alpha 0 to 1,
            // brightens it before both are removed.
            this.addChild(lockFlashIcon);
            lockFlashIcon.GetSprite().Additive = true;
            lockFlashIcon.X = lockIcon.X;
            lockFlashIcon.Y = lockIcon.Y;
            lockFlashIcon.Alpha = 0;
            lockFlashTween.Init(delegate(float alpha)
            {
                lockFlashIcon.Alpha = alpha;
            }, SimpleTween.EaseLinear, 0, 1, 0.5f, false);
            lockFlashTween.OnFinish = RemoveLock;
        }

        private void RemoveLock()
        {
            // Both lock images are removed before results are shown, so the reward icon underneath
            // becomes visible.
            removeChild(lockFlashIcon);
            removeChild(lockIcon);
            DisplayResults();
            completeButton.Enabled = true;
        }

        private void ShakeLock()
        {
            // The shake is attached to lockIcon after being added to the controller; LockShaked
            // fires when it completes and moves on to the results.
            shakeAnimation.Init(10, 0.5f, false);
            shakeAnimation.OnComplete = LockShaked;
            shakeAnimation.Active = true;
            lockAnimationController.AddAnimation(shakeAnimation);
            lockAnimationController.SetDrawable(lockIcon);
        }

        private void LockShaked()
        {
            lockAnimationController.SetDrawable(null);
            DisplayResults();
        }

        /// <summary>
        /// Builds the result view from the RewardedActions the server returned. On success, each
        /// "mission_rewards" action is checked for one reward kind, in a fixed order: gold_time,
        /// enchantment, loot, crafting_recipes, crafting_materials. Only the first matching kind in
        /// a given action is handled. Recipe and material rewards also collect chest card defs,
        /// which are dealt out as cards at the end. On failure, only "injured_hero" actions are
        /// used.
        /// </summary>
        private void DisplayResults()
        {
            if (successful)
            {
                List<ChestCardDef> chestCardRewards = new List<ChestCardDef>();
                foreach (var v in def.RewardedActions)
                {
                    var actionName = SafeRead.GetString(v, "action");

                    if (actionName == "mission_rewards")
                    {
                        var rewards = SafeRead.DictStrObj(v, "rewards");
                        if (rewards.ContainsKey("gold_time"))
                        {
                            // gold_time is a duration that is turned into gold using the user's
                            // current rate. The main line shows that full amount.
                            double gold = UserData.Instance.ComputeGoldGainedOverTime(SafeRead.Long(rewards, "gold_time"));
                            String resultString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_received_gold");
                            resultString = resultString.Replace("$(amount)", Utils.FormatBigNumber(gold));
                            var multiplier = controller.UserData.MissionHandler.GoldRewardMultiplier;
                            // With a multiplier above 1, a second line shows the extra portion.
                            // For example, gold 1000 with multiplier 1.5 gives a bonus line of
                            // 500.
                            if (multiplier > 1)
                            {
                                String bonus = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_received_gold_bonus");
                                bonus = bonus.Replace("$(amount)", Utils.FormatBigNumber(gold * (multiplier - 1)));
                                resultString += "\n" + bonus;
                            }
                            SetResultText(resultString);
                        }
                        else if (rewards.ContainsKey("enchantment"))
                        {
                            var enchantmentPoints = SafeRead.DictStrObj(rewards, "enchantment");
                            
                            var enchantmentString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_crusades_received_ep");
                            enchantmentString = enchantmentString.Replace("$(amount)", SafeRead.Int(enchantmentPoints,"points") + string.Empty);
                            // Enchantment results go in the panel below the dialog rather than the
                            // reward box text; the null argument is the injured-hero list that the
                            // failure path fills.
                            this.addChild(resultsPanel);
                            resultsPanel.Init(controller, def.CrusadersOnMission,null,enchantmentString);
                        }
                        else if (rewards.ContainsKey("loot"))
                        {
                            var loot = SafeRead.DictStrObj(rewards, "loot");
                            // Only the first loot entry is used: its loot def becomes the icon and
                            // the tooltip source, and the loop breaks.
                            foreach (var key in loot.Keys)
                            {
                                var item = SafeRead.DictStrObj(loot, key);
                                int id = SafeRead.Int(item, "add_item_id");
                                var lootDef = CrusadersGameDataSet.Instance.GetLootDefByID(id);

                                lastAwardedLoot = lootDef;
                                rewardIcon.SetGraphicByID(lootDef.Graphic);

                                break;
                            }
                        }
                        else if (rewards.ContainsKey("crafting_recipes"))
                        {
                            // The icon comes from the mission's own reward list, matching the
                            // first "crafting_recipe" entry, since the rewarded recipes themselves
                            // carry only ids.
                            foreach (var reward in def.Rewards)
                            {
                                if (SafeRead.GetString(reward, "reward") == "crafting_recipe")
                                {
                                    rewardIcon.SetGraphicByID(SafeRead.Int(reward, "graphic_id"));
                                    break;
                                }
                            }

                            // Each recipe id becomes one chest card, and the text reports the
                            // number of recipes.
                            List<int> recipes = SafeRead.ListInt(rewards, "crafting_recipes", null, true);
                            SetResultText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_crafting_recipe_reward_string").Replace("$(amount)", string.Empty + recipes.Count));

                            foreach (var i in recipes)
                            {
                                var r = CrusadersGameDataSet.Instance.GetLootDefByID(i);
                                chestCardRewards.Add(r.GetRecipeChestCardDef(controller.ActiveCampaignData));
                            }
                        }
                        else if (rewards.ContainsKey("crafting_materials"))
                        {
                            foreach (var reward in def.Rewards)
                            {
                                if (SafeRead.GetString(reward, "reward") == "crafting_material")
                                {
                                    rewardIcon.SetGraphicByID(SafeRead.Int(reward, "graphic_id"));
                                    break;
                                }
                            }

                            int totalMaterials = 0;

                            var materials = SafeRead.DictStrObj(rewards, "crafting_materials");
                            // Material keys are ids stored as strings, parsed with int.Parse. For
                            // example, {"5":3,"7":2} yields two cards (amounts 3 and 2) and the
                            // text reports 5.
                            foreach (var m in materials.Keys)
                            {
                                var materialDef = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(int.Parse(m));
                                var amount = SafeRead.Int(materials, m);
                                totalMaterials += amount;

                                var cc = materialDef.GetChestCardDef(controller.ActiveCampaignData);
                                cc.CardMaterialAmount = amount;

                                chestCardRewards.Add(cc);
                            }
                            SetResultText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_crafting_materials_reward_string").Replace("$(amount)", string.Empty + totalMaterials));
                        }
                    }
                }

                if (chestCardRewards.Count > 0)
                {
                    // The card layer sits at the point GlobalToLocal maps the global origin to.
                    // Together with a screen-sized mouse rect, this lets a click anywhere on
                    // screen reach ClickedCardLayer.
                    this.addChild(cardLayer);
                    cardLayer.AdditionalMouseRect = new Rect(0, 0, GameSettings.ScreenWidth, GameSettings.ScreenHeight);
                    var pos = GlobalToLocal(new VectorD());
                    cardLayer.X = (float)pos.x;
                    cardLayer.Y = (float)pos.y;
                    cardPositions.Clear();
                    cardPositions.AddRange(OpenChestDialog.GetFanOutPositions(chestCardRewards.Count));
                    // Counts down in RewardCardDismissed; when it reaches zero the layer is
                    // removed.
                    cardsToDismiss = chestCardRewards.Count;

                    for (int i = 0; i < chestCardRewards.Count; i++)
                    {
                        // Cards start at the bottom centre, transparent, then appear at their
                        // fan-out slot in turn, 0.1 s apart. For 3 cards the delays are 0, 0.1 and
                        // 0.2 s and the top-card offsets are 2, 1 and 0.
                        ChestCard card = cardPool.GetNextObject();
                        card.Init(chestCardRewards[i],true);
                        cardRewards.Add(card);
                        card.X = GameSettings.ScreenWidth * 0.5f;
                        card.Y = GameSettings.ScreenWidth * 0.75f;
                        card.Alpha = 0;
                        // Set before AppearWithDelay; this single-argument overload is treated as
                        // the end of the card's own dismiss animation.
                        card.OnDismiss = RewardCardDismissed;
                        card.SetTopCardOffset(chestCardRewards.Count - (i + 1));
                        cardLayer.addChild(card);
                        card.AppearWithDelay(i * 0.1f, cardPositions[i], CardShown);
                    }
                }
            }
            else
            {
                // On failure, each "injured_hero" action contributes its hero id. The panel is
                // shown only if at least one hero was injured.
                List<int> injuredHeroes = new List<int>();
                foreach (var v in def.RewardedActions)
                {
                    var actionName = SafeRead.GetString(v, "action");

                    if (actionName == "injured_hero")
                    {
                        injuredHeroes.Add(SafeRead.Int(v, "hero_id"));
                    }
                }
                if (injuredHeroes.Count > 0)
                {
                    this.addChild(resultsPanel);
                    resultsPanel.Init(controller, def.CrusadersOnMission,injuredHeroes, null);
                }
            }
        }

        /// <summary>
        /// Runs when a card finishes appearing. It marks the flip as done and lets the card come to
        /// the front. Cards tied to a hero (CardHeroID not 0) also show that hero.
        /// </summary>
        private void CardShown(ChestItem item)
        {
            ChestCard card = (ChestCard)item;
            card.FakeFlipDone();
            card.AllowBringToFront();

            if (card.GetLootDef().CardHeroID != 0)
            {
                card.ShowEquippedHero();
            }
        }

        /// <summary>
        /// Each click anywhere dismisses the most recently added card still out of the pool, then
        /// immediately returns it to the pool through the false path.
        /// </summary>
        private void ClickedCardLayer(Drawable d)
        {
            if (cardRewards.Count > 0)
            {
                cardRewards[cardRewards.Count - 1].Dismiss();
                RewardCardDismissed(cardRewards[cardRewards.Count - 1],false);
            }
        }

        private void RewardCardDismissed(ChestItem item)
        {
            RewardCardDismissed(item, true);
        }

        /// <summary>
        /// Shared dismissal bookkeeping. The animation path (fromCardAnimation true) detaches the
        /// card and counts it toward removing the layer. Either path returns the card to the pool
        /// once, guarded by Contains, so a card dismissed by click and later by its animation isn't
        /// pooled twice.
        /// </summary>
        private void RewardCardDismissed(ChestItem item, bool fromCardAnimation)
        {
            ChestCard card = (ChestCard)item;
            
            if (fromCardAnimation)
            {
                card.RemoveFromParent();
                cardsToDismiss--;
                if (cardsToDismiss == 0)
                {
                    cardLayer.RemoveFromParent();
                }
            }

            if (cardRewards.Contains(card))
            {
                cardPool.ReturnObject(card);
                cardRewards.Remove(card);
            }
        }

        private void SetResultText(String resultString)
        {
            // addChild is called each time so the text sits above elements added earlier; the
            // shadow goes first so it draws beneath.
            this.addChild(resultTextShadow);
            this.addChild(resultText);

            resultTextShadow.SetText(resultString, "Grobold18", "center");
            resultText.SetText(resultString, "Grobold18", "center");

            // Centred over the reward icon box, using the measured text size after SetText.
            resultText.X = rewardIconBG.X + (rewardIconBG.Width - resultText.TextAreaWidth) / 2;
            resultText.Y = rewardIconBG.Y + (rewardIconBG.Height - resultText.TextHeight) / 2;
            resultTextShadow.X = resultText.X + 1;
            resultTextShadow.Y = resultText.Y + 1;
        }

        /// <summary>
        /// Entry point for each mission, including every Next/Skip step. It resets per-mission
        /// state, shows the odds for the crusaders assigned to the mission and restores the
        /// pre-result layout. The lock and odds text go back in, and any stamp, results panel or
        /// result text left over from the previous mission is removed.
        /// </summary>
        public void Show(MissionDef def, CrusadersGameController controller, List<MissionDef> allMissionsToComplete = null)
        {
            tooltipData = new ToolTipData(controller);

            missionsQueue = allMissionsToComplete;
            // Passing a queue makes Skip/Next walk it from this mission's position.
            index = missionsQueue == null ? 0 : missionsQueue.IndexOf(def);
            completed = false;
            this.def = def;
            this.controller = controller;
            skipButton.Enabled = true;

            readyText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_ready_to_complete"), "Grobold20", "left");
            titleText.SetText(def.Name, "Grobold26", "left");
            // Hero ids on the mission are resolved to Hero objects, which GetMissionOdds takes to
            // compute the chance shown.
            crusadersOnMission = (from id in def.CrusadersOnMission select controller.ActiveCampaignData.HeroHandler.GetHeroByID(id)).ToList();
            String chanceString = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_success_chance");
            chanceString = chanceString.Replace("$(amount)", "" + controller.UserData.MissionHandler.GetMissionOdds(def, crusadersOnMission));
            chanceText.SetText(chanceString, "Grobold26", "left");
            completeButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_dialog_complete_now_button"), "Grobold20", "left");
            rewardIcon.SetGraphicByID(def.RewardGraphic);

            removeChild(resultsPanel);
            removeChild(resultGraphic);
            removeChild(resultTextShadow);
            removeChild(resultText);
            addChild(chanceText);
            addChild(lockIcon);

            rewardTooltipString = def.RewardToolTip;

            // Layout runs after all text is set, because positions are derived from measured text
            // sizes.
            Layout(width, height);

            ShowDialog();
        }

        /// <summary>
        /// Positions everything top-down from measured text, so it must be rerun after any text
        /// change. For example, with width 500 and padding 10: the title box is 480 wide at
        /// (10,10), and the reward box is 350 wide at X 75. The complete button's right edge sits 5
        /// px inside the reward box, at X 220, and the skip button is centred under it.
        /// </summary>
        public void Layout(float width, float height)
        {
            background.Width = width;
            background.Height = height;

            titleBackground.Width = width - (2 * titlePadding);
            // Tall enough for both title and status lines, with padding above, between and below.
            titleBackground.Height = titleText.TextHeight + readyText.TextHeight + (3 * titlePadding);
            titleBackground.X = titlePadding;
            titleBackground.Y = titlePadding;

            closeButton.X = width - closeButton.Width - 10;
            closeButton.Y = 5;

            titleText.X = (width - titleText.TextWidth) / 2;
            titleText.Y = titlePadding * 2;

            readyText.X = (width - readyText.TextWidth) / 2;
            readyText.Y = titleText.Y + titleText.TextHeight + titlePadding;
            chanceText.X = (width - chanceText.TextWidth) / 2;
            chanceText.Y = titleBackground.Y + titleBackground.Height + 20;

            completeButton.SetWidth(200);
            completeButton.SetHeight(75);

            skipButton.SetWidth(200);
            skipButton.SetHeight(40);

            rewardBG.Width = width - 150;
            // Sized to hold the complete and skip buttons stacked with 5 px margins.
            rewardBG.Height = completeButton.Height + skipButton.Height + 10;
            rewardBG.X = (width - rewardBG.Width)/2;
            rewardBG.Y = chanceText.Y + chanceText.TextHeight + 10;

            completeButton.X = rewardBG.X + rewardBG.Width - completeButton.Width - 5;
            completeButton.Y = rewardBG.Y + 5;
            skipButton.X = completeButton.X + (completeButton.Width - skipButton.Width) / 2;
            skipButton.Y = completeButton.Y + completeButton.Height + 5;

            rewardIconBG.X = rewardBG.X + 10;
            // Vertically centred in the reward box, shifted down 10 px.
            rewardIconBG.Y = rewardBG.Y + 10 + (rewardBG.Height - rewardIconBG.Height) / 2;

            rewardText.X = rewardIconBG.X - rewardBG.TextWidth / 2;
            rewardText.Y = rewardBG.Y - 5;
            rewardTextShadow.X = rewardText.X + 1;
            rewardTextShadow.Y = rewardText.Y + 1;

            rewardIcon.X = rewardIconBG.X + (rewardIconBG.Width - rewardIcon.MaxWidth) / 2;
            rewardIcon.Y = rewardIconBG.Y +(rewardIconBG.Height - rewardIcon.MaxHeight) / 2;

            // The lock is centred over the icon box; FlashLock copies this position for the flash
            // overlay.
            lockIcon.X = rewardIconBG.X + (rewardIconBG.Width - lockIcon.Width) / 2;
            lockIcon.Y = rewardIconBG.Y + (rewardIconBG.Height - lockIcon.Height) / 2;

            // The results panel sits below the background, in the extra dialog height reserved by
            // the constructor.
            resultsPanel.Y = background.Height + 10;
        }

        /// <summary>
        /// A global mouse-down hides the tooltip; HideRewardToolTip also unsubscribes this handler.
        /// </summary>
        private void HideRewardToolTipOnMouseDown(Vector2 v)
        {
            HideRewardToolTip(null);
        }

        private void HideRewardToolTip(Drawable e)
        {
            MouseUpdater.Instance.MouseDown -= HideRewardToolTipOnMouseDown;
            tooltip.Hide();
        }

        private void ShowRewardToolTip(Drawable e)
        {
            // Shown only when there is something to describe: awarded loot, or else the mission's
            // reward tooltip text.
            if (rewardTooltipString != String.Empty || lastAwardedLoot != null)
            {
                // Unsubscribing first keeps a single subscription when enter and click both fire
                // on the same icon.
                MouseUpdater.Instance.MouseDown -= HideRewardToolTipOnMouseDown;
                MouseUpdater.Instance.MouseDown += HideRewardToolTipOnMouseDown;

                if(lastAwardedLoot != null)
                {
                    tooltipData.BuildFrom(lastAwardedLoot, false);
                }
                else
                {
                    tooltipData.BuildFromDescription(rewardTooltipString);
                }
                tooltip.Init(tooltipData);
                // Anchored at the icon's horizontal centre and top edge, on the dialog manager's
                // UI layer.
                tooltip.Show(DialogManager.Instance.GetUILayer(), rewardIcon.ScreenX + rewardIcon.MaxWidth / 2, rewardIcon.ScreenY);
            }
        }
    }
}
