/*
 * A details panel for one hero upgrade: icon, title, description, cost, level requirement,
 * scrollable effect text and a buy button. The same panel is reused for a formation-buff list, a
 * plain message, or a title/description/effect trio. Each Init variant detaches the children it
 * owns and re-adds only what its mode needs. In upgrade mode, UpdateDetails fills the texts, picks
 * the description font size, calls Layout to stack everything vertically, then sizes the scroll
 * pane and its mask. Global mouse handlers are subscribed by the first Init call and removed by
 * Hide, which also drops any formation-ability event hook that UpdateDetails added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C5;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.FormationAbilities;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;
using Engine.Core;
using CrusadersGame.Effects;

namespace CrusadersGame.Dialogs
{
    /// <summary>
    /// Elements are added to and removed from this drawable's own child list, so the current mode
    /// is whatever the last Init variant left attached.
    /// </summary>
    class HeroInfoUpgradeDetails : Drawable
    {
        /// <summary>
        /// Null in every mode except the one set up by Init; UpdateDetails and Layout test it to
        /// tell upgrade mode from the others.
        /// </summary>
        private UpgradeDef upgradeDef;
        /// <summary>
        /// Captured by Init and reused when OnBuyButtonPressed calls Init again, and by
        /// UpdateDescriptionText.
        /// </summary>
        private Hero hero;
        private CrusadersGameController controller;

        private Drawable upgradeBG = new Drawable("UIPhone_Character_SkillContainer");
        private Drawable upgradeDetailsBG = new Drawable("UIPhone_Character_InfoContainer");
        private Drawable buyButtonHolder = new Drawable();
        /// <summary>
        /// The button and its labels live in buyButtonHolder, so ShakeBuyButton can scale the whole
        /// group at once.
        /// </summary>
        private DrawableButton buyButton = new DrawableButton("UIPhone_GenericGreenButton", string.Empty);
        private Drawable buyButtonPrice = new Drawable();
        private Drawable buyButtonHeader = new Drawable();
        private Drawable buyButtonPriceShadow = new Drawable();
        private Drawable buyButtonHeaderShadow = new Drawable();
        private Drawable buyButtonCoinIcon = new Drawable("UIPhone_HeroBench_GoldIcon");
        private UniformScaledGraphic upgradeIcon = new UniformScaledGraphic(60, 60);
        private Drawable moreText = new Drawable();
        private Drawable titleText = new Drawable();
        private Drawable descriptionText = new Drawable();
        private Drawable emptyDescriptionMessage = new Drawable();
        private Drawable costText = new Drawable();
        private Drawable requirementsText = new Drawable();
        private Drawable effectText = new Drawable();
        /// <summary>
        /// Each shadow is a black-tinted copy of its text, set to the same string and kept 2 pixels
        /// right and down from it.
        /// </summary>
        private Drawable titleTextShadow = new Drawable();
        private Drawable descriptionTextShadow = new Drawable();
        private Drawable emptyDescriptionMessageShadow = new Drawable();
        private Drawable costTextShadow = new Drawable();
        private Drawable requirementsTextShadow = new Drawable();
        private Drawable effectTextShadow = new Drawable();

        /// <summary>
        /// Holds exactly one item, effectTextHolder, which SetupEffectScrollPane re-adds after
        /// clearing the pane.
        /// </summary>
        private ScrollPaneVHRecycling<Drawable, Drawable> effectTextScrollPane = new ScrollPaneVHRecycling<Drawable, Drawable>();
        private ScrollBar effectTextScrollController = new ScrollBar();
        /// <summary>
        /// The mask's box is resized to the pane's visible area, so only that part of the holder's
        /// content shows.
        /// </summary>
        private Drawable effectTextMask = new Drawable();
        private Drawable effectTextHolder = new Drawable();

        private string titleFont = "Grobold26";
        private string descriptionFont = "Verdana16";
        private string smallDescriptionFont = "Verdana14";
        private string costFont = "Verdana14";
        private string requirementsFont = "Verdana16";
        private string effectFont = "Verdana16";
        private string smallEffectFont = "Verdana14";


        /// <summary>
        /// Called with the current upgrade when the buy button is pressed; may be null, and the
        /// callback is skipped when it is.
        /// </summary>
        private Action<UpgradeDef> BuyButtonPressed;
        /// <summary>
        /// requirementsMet is written only by UpdateDetails but read by Layout, so in the other
        /// modes Layout uses the last stored value.
        /// </summary>
        bool costMet = false;
        bool requirementsMet = false;
        private static readonly ObjectPool<FormationDescription> formationDescriptionBoxPool = new ObjectPool<FormationDescription>();
        SimpleTween shakeTween = new SimpleTween();
        FormationDescriptionBox formationDescriptionBox = new FormationDescriptionBox();
        List<FormationDescription> formationDescriptionBoxes = new List<FormationDescription>();

        /// <summary>
        /// Height of the details background when the upgrade is purchased, the description-shrink
        /// limit for purchased upgrades, and the height given to the formation box.
        /// </summary>
        private const int MAX_TEXTBOX_HEIGHT = 380;

        public HeroInfoUpgradeDetails()
            : base()
        {
            upgradeDetailsBG.NineRect = new UnityEngine.Rect(.45f, .45f, .5f, .5f);
            // This 270 width is copied into every text area below, so all texts wrap to the same
            // column.
            upgradeDetailsBG.Width  = 270;
            upgradeDetailsBG.Height = 210;
            titleText.TextAreaWidth = upgradeDetailsBG.Width;
            titleTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
            descriptionText.TextAreaWidth = upgradeDetailsBG.Width;
            descriptionTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
            effectText.TextAreaWidth = upgradeDetailsBG.Width;
            effectTextShadow.TextAreaWidth = upgradeDetailsBG.Width;
            effectTextShadow.Y = 2;
            emptyDescriptionMessageShadow.Y = 2;
            // Layer 12 ties the mask to the holder: holder content is drawn only where the mask
            // covers it.
            effectTextMask.SetAsMask(12);
            effectTextHolder.MaskLayer = 12;
            effectTextHolder.Masked = true;

            // The initial height of 210 is replaced whenever UpdateEffectScrollHeight runs.
            effectTextScrollPane.Init((int)upgradeDetailsBG.Height, 1);
            effectTextScrollController.SetScrollPane(effectTextScrollPane);
            effectTextScrollController.Init("ScrollButtonUp", "InventoryScrollBG", "InventoryScroller");

            // Scrolling changes whether the bottom has been reached, so the "(more)" hint is
            // re-evaluated on each scroll.
            effectTextScrollPane.OnScroll += PaneScrolled;

            emptyDescriptionMessage.TextAreaWidth = upgradeDetailsBG.Width;
            emptyDescriptionMessageShadow.TextAreaWidth = upgradeDetailsBG.Width;
            descriptionText.SetTint(new Color(.73f, .73f, .73f));
            effectText.SetTint(new Color(1, .917f, 0));
            requirementsText.SetTint(Color.red);
            titleTextShadow.SetTint(Color.black);
            descriptionTextShadow.SetTint(Color.black);
            effectTextShadow.SetTint(Color.black);
            emptyDescriptionMessageShadow.SetTint(Color.black);
            costTextShadow.SetTint(Color.black);
            requirementsTextShadow.SetTint(Color.black);

            buyButton.SetHeight(75);
            buyButton.SetWidth(165);
            buyButtonHeader.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word"), "Grobold19");
            buyButtonHeaderShadow.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("buy_word"), "Grobold19");
            buyButtonHeaderShadow.SetTint(new Color(.2f, .8f, .5f) * .7f);
            buyButtonPrice.SetText("?", "Grobold26");
            buyButtonPriceShadow.SetText("123M", "Grobold26");
            buyButtonPrice.SetTint(Color.yellow);
            buyButtonPriceShadow.SetTint(Color.yellow * .3f);
            // With mouse input turned off, the labels drawn over the button do not take pointer
            // events themselves.
            buyButtonPrice.MouseEnabled = false;
            buyButtonHeader.MouseEnabled = false;
            buyButtonPriceShadow.MouseEnabled = false;
            buyButtonHeaderShadow.MouseEnabled = false;
            buyButtonCoinIcon.MouseEnabled = false;

            buyButton.OnClick += OnBuyButtonPressed;

            // The width of 280 matches the 280-wide mask and scroll item, so the hint centers over
            // the scroll area.
            moreText.TextAreaWidth = 280;
            moreText.SetText("...\n(more)", "Verdana12", "center");
            moreText.SetTint(new Color(1, .917f, 0));
        }

        #region Properties
        public DrawableButton BuyButton
        {
            get
            {
                return buyButton;
            }
        }

        public UpgradeDef UpgradeDef
        {
            get
            {
                return upgradeDef;
            }
        }
        #endregion

        void PaneScrolled(ScrollPaneBase s)
        {
            UpdateScrollMoreText();
        }        

        bool hasScrollEvents = false;
        /// <summary>
        /// MouseUpdater events are global, so a flick is passed on only while the pane is attached
        /// and the pointer lies inside the mask's screen bounds. This check uses the current mouse
        /// position, not the event vector.
        /// </summary>
        void GlobalMouseFlick(Vector2 e)
        {
            if (effectTextScrollPane.HasParent)
            {
                if (effectTextMask.ScreenBounds.Contains(MouseUpdater.MousePos))
                {
                    effectTextScrollController.Flicked(null, e);
                }
            }
        }

        /// <summary>
        /// A press starts touch scrolling only if its position falls inside the visible effect
        /// area.
        /// </summary>
        void GlobalMouseDown(Vector2 e)
        {
            if (effectTextScrollPane.HasParent)
            {
                if (effectTextMask.ScreenBounds.Contains(e))
                {
                    effectTextScrollController.BeginTouchScroll(null);
                }
            }
        }

        /// <summary>
        /// The button is disabled first so it cannot fire again before the refresh. The Init call
        /// then passes a null callback, so after one purchase further presses do nothing until Init
        /// is called again with a callback. UpdateDetails inside Init re-enables the button only if
        /// the hero can still purchase the upgrade.
        /// </summary>
        public void OnBuyButtonPressed()
        {
            buyButton.Enabled = false;
            if (BuyButtonPressed != null)
                BuyButtonPressed(upgradeDef);
            Init(upgradeDef, hero, controller, null);
        }

        /// <summary>
        /// Initialize the dialog with the upgrade definition. Check hero for purchased state and
        ///     show cost if not already purchased
        /// </summary>
        public void Init(UpgradeDef upgradeDef, Hero hero, CrusadersGameController controller, Action<UpgradeDef> BuyButtonPressed)
        {
            // The flag keeps repeated Init calls from stacking duplicate handlers on the global
            // events; Hide resets it.
            if(hasScrollEvents == false)
            {
                hasScrollEvents = true;
                MouseUpdater.Instance.MouseDown += GlobalMouseDown;
                MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            }
            this.hero = hero;
            this.controller = controller;

            // Everything is detached before being re-added, so calling Init again does not
            // duplicate children. Cost and requirement texts are left to UpdateDetails, and the
            // formation box is left off.
            removeChild(upgradeBG);
            removeChild(upgradeDetailsBG);
            removeChild(buyButtonHolder);
            removeChild(upgradeIcon);
            removeChild(titleText);
            removeChild(titleTextShadow);
            removeChild(descriptionText);
            removeChild(descriptionTextShadow);
            removeChild(effectTextMask);
            removeChild(effectTextScrollPane);
            removeChild(formationDescriptionBox);
            removeChild(moreText);

            // Rebuilding the holder with only the effect texts drops the message added by the
            // simple modes, so emptyDescriptionMessage.HasParent becomes false.
            // SetupEffectScrollPane and Layout both test that flag.
            effectTextHolder.RemoveAllChildren();
            effectTextHolder.addChild(effectTextShadow);
            effectTextHolder.addChild(effectText);

            addChild(upgradeBG);
            addChild(upgradeDetailsBG);
            addChild(buyButtonHolder);
            // Each shadow is added just before its text, keeping the pair together in add order.
            buyButtonHolder.addChild(buyButton);
            buyButtonHolder.addChild(buyButtonPriceShadow);
            buyButtonHolder.addChild(buyButtonHeaderShadow);
            buyButtonHolder.addChild(buyButtonPrice);
            buyButtonHolder.addChild(buyButtonHeader);
            buyButtonHolder.addChild(buyButtonCoinIcon);
            addChild(upgradeIcon);
            addChild(titleTextShadow);
            addChild(titleText);
            addChild(descriptionTextShadow);
            addChild(descriptionText);
            addChild(effectTextMask);
            addChild(effectTextScrollPane);

            // Formation entries from an earlier mode are detached and forgotten.
            foreach (var Formation in formationDescriptionBoxes)
            {
                removeChild(Formation);
            }
            formationDescriptionBoxes.Clear();
            // Must be assigned before the next lines run, since SetUpgradeIconBackground and
            // SetGraphicByID read it; a null upgradeDef throws here.
            this.upgradeDef = upgradeDef;
            this.BuyButtonPressed = BuyButtonPressed;

            SetUpgradeIconBackground();
            upgradeIcon.SetGraphicByID(upgradeDef.Graphic);
            titleText.SetText(upgradeDef.Name, titleFont, "center");
            titleTextShadow.SetText(titleText.GetText(), titleFont, "center");

            // Fills the texts, runs Layout and sizes the pane, all using the player's current
            // gold.
            UpdateDetails(controller.ActiveCampaignData.Gold);
            // New content starts scrolled to the top.
            effectTextScrollPane.SetScrollPercent(0);

            UpdateScrollMoreText();
        }

        /// <summary>
        /// Hide the dialog
        /// </summary>
        public void Hide()
        {
            // Removing handlers that were never added has no effect on C# events, so Hide can be
            // called in any mode.
            hasScrollEvents = false;
            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

            // Drops the hook that UpdateDetails adds for purchased formation-ability unlocks, so
            // the ability no longer refreshes this panel.
            if (activeFormationAbility != null)
            {
                activeFormationAbility.OnDescriptionUpdated -= FormationAbilityUpdated;
                activeFormationAbility.OnIsAppliedUpdated -= FormationAbilityUpdated;
                activeFormationAbility = null;
            }

            formationDescriptionBox.Hide();
        }

        public void ShakeBuyButton()
        {
            // t runs from 0 to 2π over .5 with quad ease-out. The scale is 1 + sin(t)·0.2, so it
            // rises to 1.2 at π/2, is back to 1 at π, dips to 0.8 at 3π/2 and ends at 1. Layout
            // centers the button on the holder's origin, so it pulses about its own center.
            shakeTween.Init((float t) =>
            {
                buyButtonHolder.ScaleY = buyButtonHolder.ScaleX = 1+(float)Math.Sin(t) * .2f;
            }, SimpleTween.QuadEaseOut, 0, 2 * (float)Math.PI, .5f, false);
        }

        public void SendTutorialEvents()
        {
            // The tutorial clip is offered only while the button is clickable.
            if (buyButton.Enabled && controller.TutorialActive)
            {
                controller.TutorialEvents.FireTutorialClipAvailable("hero_info_upgrade_confirm");
            }
        }

        /// <summary>
        /// Replaces the whole panel with the formation description box, 270 wide and 380 high, at
        /// (15, 60). It clears upgradeDef but leaves the hero and controller fields unchanged.
        /// </summary>
        public void InitFormationBuffs(Hero hero, CrusadersGameController gameController)
        {
            if (hasScrollEvents == false)
            {
                hasScrollEvents = true;
                MouseUpdater.Instance.MouseDown += GlobalMouseDown;
                MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            }
            upgradeDef = null;

            removeChild(upgradeBG);
            removeChild(upgradeDetailsBG);
            removeChild(buyButtonHolder);
            removeChild(titleText);
            removeChild(titleTextShadow);
            removeChild(descriptionText);
            removeChild(descriptionTextShadow);
            removeChild(effectTextMask);
            removeChild(effectTextScrollPane);
            removeChild(upgradeIcon);
            removeChild(costText);
            removeChild(costTextShadow);
            removeChild(requirementsText);
            removeChild(requirementsTextShadow);
            removeChild(formationDescriptionBox);
            removeChild(moreText);
            effectTextHolder.RemoveAllChildren();

            addChild(formationDescriptionBox);
            formationDescriptionBox.Init(hero, gameController, (int)upgradeDetailsBG.Width, MAX_TEXTBOX_HEIGHT);
            formationDescriptionBox.X = 15;
            formationDescriptionBox.Y = 60;
            // Layout runs with upgradeDef null, so the background height becomes 380 − (75 + 5) =
            // 300 for the 75-high button.
            Layout();
        }

        public void InitSimpleEffect(string title, string description, string effect)
        {
            if (hasScrollEvents == false)
            {
                hasScrollEvents = true;
                MouseUpdater.Instance.MouseDown += GlobalMouseDown;
                MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            }
            // InitEmpty leaves upgradeDef null, so UpdateDetails does nothing until Init is
            // called.
            InitEmpty();
            titleText.TextAreaWidth = 280;
            titleTextShadow.TextAreaWidth = 280;
            titleText.SetText(title, "Grobold26", "center");
            titleTextShadow.SetText(title, "Grobold26", "center");
            // Centered over the 270-wide background: a 200-wide title gets X = 35.
            titleText.X = (upgradeDetailsBG.Width-titleText.TextWidth)/2;
            titleText.Y = 70;
            titleTextShadow.X = titleText.X + 2;
            titleTextShadow.Y = titleText.Y + 2;

            // The description goes into the scroll holder, so it scrolls together with the effect
            // text.
            effectTextHolder.addChild(emptyDescriptionMessageShadow);
            effectTextHolder.addChild(emptyDescriptionMessage);

            emptyDescriptionMessage.SetText(description, "Verdana16", "center");
            emptyDescriptionMessageShadow.SetText(description, "Verdana16", "center");
            emptyDescriptionMessage.SetTint(new Color(.9f, .9f, .9f));
            emptyDescriptionMessage.X = (upgradeDetailsBG.Width - emptyDescriptionMessage.TextWidth) / 2;
            emptyDescriptionMessageShadow.X = emptyDescriptionMessage.X + 2;

            addChild(effectTextMask);
            addChild(effectTextScrollPane);

            effectTextHolder.addChild(effectTextShadow);
            effectTextHolder.addChild(effectText);
            effectText.SetText(effect, "Verdana16", "center");
            effectTextShadow.SetText(effect, "Verdana16", "center");

            // Called after both texts are set, so the item height counts both of them plus the
            // 20-pixel gap.
            SetupEffectScrollPane();
            effectTextScrollPane.SetScrollPercent(0);

            UpdateScrollMoreText();

            effectTextScrollPane.Y = 70;
            effectText.X = (upgradeDetailsBG.Width - effectText.TextWidth) / 2;
            // The 20-pixel gap below the description matches the extra 20 that
            // SetupEffectScrollPane adds when both texts are present.
            effectText.Y = emptyDescriptionMessage.TextHeight + 20;
            effectTextShadow.X = effectText.X + 2;
            effectTextShadow.Y = effectText.Y+2;

            // With the pane at Y 70, the visible height is 440 − 70 − 6 = 364.
            UpdateEffectScrollHeight((int)(440f-effectTextScrollPane.Y)-6);
        }

        void SetupEffectScrollPane()
        {
            // The item height is each attached text's height plus 6, plus 20 when both are
            // present. A 40-high message and a 100-high effect give 46 + 106 + 20 = 172.
            int totalHeight = (emptyDescriptionMessage.HasParent ? (int)emptyDescriptionMessage.TextHeight + 6 : 0) + (effectText.HasParent ? (int)effectText.TextHeight + 6 : 0);
            if (emptyDescriptionMessage.HasParent && effectText.HasParent)
                totalHeight += 20;
            // Clearing first keeps the pane at a single item, however often this runs.
            effectTextScrollPane.ClearPane();
            effectTextScrollPane.AddItem(new RecycledScrollItem<Drawable, Drawable>(effectTextHolder, 280, totalHeight, GetEffectTextHolder, ReturnEffectTextHolder));
        }

        /// <summary>
        /// The recycling pane asks for a view for its one item; the same holder is always returned.
        /// </summary>
        Drawable GetEffectTextHolder(Drawable notUsed)
        {
            return effectTextHolder;
        }

        /// <summary>
        /// Nothing is released, because the holder is kept and reused for the panel's whole life.
        /// </summary>
        void ReturnEffectTextHolder(Drawable notUsed)
        {
        }

        int lastScrollHeight = 0;        
        /// <summary>
        /// A null argument reuses the last height. UpdateDetails relies on this: it sets
        /// lastScrollHeight and then calls with no argument.
        /// </summary>
        void UpdateEffectScrollHeight(int? scrollHeight = null)
        {
            if (scrollHeight == null)
                scrollHeight = lastScrollHeight;
            lastScrollHeight = (int)scrollHeight;
            effectTextScrollPane.Init((int)scrollHeight, 1);
            effectTextScrollPane.UpdateItemPositions();
            // The mask is sized to the visible area and aligned with the pane.
            // UpdateScrollMoreText then shortens it while the hint is showing.
            effectTextMask.GetSprite().SetAsBox(280, (int)scrollHeight, Color.white, Color.white);
            effectTextMask.X = effectTextScrollPane.X;
            effectTextMask.Y = effectTextScrollPane.Y;

            UpdateScrollMoreText();
        }

        void UpdateScrollMoreText()
        {
            // Within 5 pixels of the pane's scroll height counts as the bottom. For a scroll
            // height of 200, an amount of 196 hides the hint.
            bool isBottom = effectTextScrollPane.CurrentScrollAmount >= (effectTextScrollPane.GetScrollHeight() - 5);
            if (isBottom || !effectTextScrollPane.HasParent)
            {
                moreText.RemoveFromParent();
            }
            else if (!moreText.HasParent)
                addChild(moreText);
            // The hint is a direct child, not part of the holder, so it stays pinned to the bottom
            // of the visible area while the content scrolls.
            moreText.Y = effectTextScrollPane.Y + effectTextScrollPane.VisibleSize - moreText.TextHeight;
            // Until the bottom is reached, the mask loses the hint's height so the text does not
            // show behind the hint.
            effectTextMask.GetSprite().SetAsBox(280, lastScrollHeight - (isBottom ? 0 : (int)moreText.TextHeight), Color.white, Color.white);
        }

        /// <summary>
        /// Only the message is placed in the holder, so SetupEffectScrollPane sizes the item as the
        /// message height plus 6.
        /// </summary>
        public void InitSimpleMessage(string message, string font = "Grobold26")
        {
            if (hasScrollEvents == false)
            {
                hasScrollEvents = true;
                MouseUpdater.Instance.MouseDown += GlobalMouseDown;
                MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
            }
            InitEmpty();
            effectTextHolder.addChild(emptyDescriptionMessageShadow);
            effectTextHolder.addChild(emptyDescriptionMessage);

            emptyDescriptionMessage.SetText(message, font, "center");
            emptyDescriptionMessageShadow.SetText(message, font, "center");
            emptyDescriptionMessage.SetTint(Color.white);
            emptyDescriptionMessage.X = (upgradeDetailsBG.Width - emptyDescriptionMessage.TextWidth) / 2;
            emptyDescriptionMessageShadow.X = emptyDescriptionMessage.X + 2;

            SetupEffectScrollPane();
            effectTextScrollPane.SetScrollPercent(0);

            UpdateScrollMoreText();

            effectTextScrollPane.Y = 100;
            addChild(effectTextMask);
            addChild(effectTextScrollPane);

            // With the pane at Y 100, the visible height is 440 − 100 − 6 = 334.
            UpdateEffectScrollHeight((int)(440f-effectTextScrollPane.Y)-6);
        }

        /// <summary>
        /// Detaches every element and clears upgradeDef. It keeps the mouse subscriptions and any
        /// formation-ability hook; those are released only by Hide.
        /// </summary>
        public void InitEmpty()
        {
            upgradeDef = null;

            removeChild(upgradeBG);
            removeChild(upgradeDetailsBG);
            removeChild(buyButtonHolder);
            removeChild(titleText);
            removeChild(titleTextShadow);
            removeChild(descriptionText);
            removeChild(descriptionTextShadow);
            removeChild(effectTextMask);
            removeChild(effectTextScrollPane);
            removeChild(upgradeIcon);
            removeChild(moreText);
            effectTextHolder.RemoveAllChildren();
            removeChild(costText);
            removeChild(costTextShadow);
            removeChild(requirementsText);
            removeChild(requirementsTextShadow);
            removeChild(formationDescriptionBox);

            foreach (var Formation in formationDescriptionBoxes)
            {
                removeChild(Formation);
            }
            formationDescriptionBoxes.Clear();
        }

        public void UpdateDetails(double gold)
        {
            // A null upgrade, as set by the non-upgrade modes, makes this a no-op.
            if (upgradeDef != null)
            {
                buyButton.Enabled = hero.CanPurchaseUpgrade(upgradeDef.ID);

                // textOffset adds up the heights of the title, the cost, the requirement and the
                // effect text. It is used only to decide whether the description must drop to the
                // smaller font.
                float textOffset = 0.0f;
                textOffset += titleText.TextHeight;

                removeChild(costTextShadow);
                removeChild(costText);
                removeChild(requirementsText);
                removeChild(requirementsTextShadow);
                // The final cost depends on campaign data, so it is recomputed on every call
                // rather than cached.
                double finalCost = upgradeDef.GetFinalCost(controller.ActiveCampaignData);
                costMet = (gold >= finalCost);
                requirementsMet = (upgradeDef.MeetsRequiredLevel(controller.ActiveCampaignData));

                if (!upgradeDef.IsPurchased)
                {
                    addChild(costTextShadow);
                    addChild(costText);
                    costText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_cost") + " " + Utils.FormatBigNumber(finalCost), costFont);
                    buyButtonPrice.SetText(Utils.FormatBigNumber(finalCost), "Grobold26");
                    buyButtonPriceShadow.SetText(buyButtonPrice.GetText(), "Grobold26");
                    costTextShadow.SetText(costText.GetText(), costFont);

                    textOffset += costText.TextHeight;

                    costText.Tint = (!costMet) ? Color.red : Color.yellow;
                    buyButtonPrice.SetTint(costText.Tint);
                }
                // If already purchased, make sure we hook into the formation ability that we're unlocking for so that we can track whether it is currently applied or not
                else if (activeFormationAbility == null && CrusadersUtils.EffectKey(upgradeDef.EffectString) == "unlock_formation_ability")
                {
                    // The ability is looked up by the integer that EffectParam reads from the
                    // effect string.
                    activeFormationAbility = controller.ActiveCampaignData.HeroHandler.GetActiveFormationAbility(CrusadersUtils.EffectParam<int>(upgradeDef.EffectString, 0, 0));
                    if (activeFormationAbility != null)
                    {
                        activeFormationAbility.OnDescriptionUpdated += FormationAbilityUpdated;
                        activeFormationAbility.OnIsAppliedUpdated += FormationAbilityUpdated;
                    }
                }

                if (!requirementsMet)
                {
                    addChild(requirementsTextShadow);
                    addChild(requirementsText);
                    if (upgradeDef.IsPurchased)
                    {
                        // Shown when a purchased upgrade's level requirement is no longer met.
                        requirementsText.SetText("Re-level to Level " + upgradeDef.RequiredLevel, requirementsFont);
                    }
                    else {
                        requirementsText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("tooltip_text_requires_level") + " " + upgradeDef.RequiredLevel, requirementsFont);
                    }
                    requirementsTextShadow.SetText(requirementsText.GetText(), requirementsFont);
                    textOffset += requirementsText.TextHeight;
                }

                UpdateDescriptionText();
                textOffset += effectText.TextHeight;

                // The description is set in the normal font first so its height can be measured
                // against the limit.
                descriptionText.SetText(upgradeDef.Description, descriptionFont);
                descriptionTextShadow.SetText(descriptionText.GetText(), descriptionFont);
                // Purchased upgrades may use the full 380; unpurchased ones are held to 280, which
                // leaves room for the buy button. For example, a title of 30 + cost 18 + effect
                // 200 + description 40 = 288 > 280 switches to Verdana14.
                if (upgradeDef.IsPurchased && textOffset + descriptionText.TextHeight > MAX_TEXTBOX_HEIGHT)  // Check against max dialog height
                {
                    descriptionText.SetText(upgradeDef.Description, smallDescriptionFont);
                    descriptionTextShadow.SetText(descriptionText.GetText(), smallDescriptionFont);
                }
                else if (!upgradeDef.IsPurchased && textOffset + descriptionText.TextHeight > 280)
                {
                    descriptionText.SetText(upgradeDef.Description, smallDescriptionFont);
                    descriptionTextShadow.SetText(descriptionText.GetText(), smallDescriptionFont);
                }

                if (upgradeDef.IsPurchased)
                {
                    // Only unpurchased upgrades keep the buy button; Init re-adds the holder on
                    // its next call.
                    removeChild(buyButtonHolder);
                }

                Layout();

                // Layout already sized the pane using the old height. This height is recomputed
                // from the new positions: background Y 60 + height 300 − pane Y 200 − 6 = 154.
                lastScrollHeight = (int)(upgradeDetailsBG.Y + upgradeDetailsBG.Height - effectTextScrollPane.Y) - 6;
                UpdateEffectScrollHeight();
            }
        }

        private void UpdateDescriptionText()
        {
            // The null checks make this a no-op in the simple modes, which is needed because
            // ability events can arrive at any time.
            if (controller != null && hero != null && upgradeDef != null)
            {
                EffectDescription desc = new EffectDescription(controller, upgradeDef, EffectDescription.DescriptionType.Normal);
                desc.Bonus = controller.UserData.HeroHandler.GetCurrentUpgradeBonus(upgradeDef.ID);
                // The second argument is true only when the description has no target name of its
                // own.
                desc.SetTargetHero(hero, desc.TargetName == null);
                desc.InitFromEffectString(upgradeDef.EffectString);
                effectText.SetText(desc.GetDescription(), effectFont);
                effectTextShadow.SetText(effectText.GetText(), effectFont);
                // The effect text's height has just changed, so the scroll item is rebuilt to
                // match.
                SetupEffectScrollPane();
            }
        }

        FormationAbility activeFormationAbility = null;
        /// <summary>
        /// Called by the hooked formation ability when its description or applied state changes, so
        /// the effect text stays current.
        /// </summary>
        private void FormationAbilityUpdated(IEffectSourceWithBubble ability){
            UpdateDescriptionText();
        }

        public void UpdateBuyButtonState(double gold)
        {
            // This is a full refresh: texts, fonts, layout and scroll height are all recomputed,
            // not just the button.
            UpdateDetails(gold);
        }

        public void SetUpgradeIconBackground()
        {
            // Selects the icon frame from the effect key: frame 1 for ability unlocks, 0 for
            // formation-ability unlocks, and 2 for everything else.
            switch (CrusadersUtils.EffectKey(upgradeDef.EffectString))
            {
                case "unlock_ability":
                    upgradeBG.gotoAndStop(1);
                    break;
                case "unlock_formation_ability":
                    upgradeBG.gotoAndStop(0);
                    break;
                default:
                    upgradeBG.gotoAndStop(2);
                    break;
            }
        }

        public void Layout()
        {
            float totalHeight = 0;
            // The icon frame is centered at 270/2 − 2 = 133. The 60×60 icon is centered on it at
            // (103, −10), and the background starts 40 below, at Y 60.
            upgradeBG.X = (float)(upgradeDetailsBG.Width) / 2 - 2;
            upgradeBG.Y = 20;
            upgradeIcon.X = upgradeBG.X - upgradeIcon.MaxWidth / 2;
            upgradeIcon.Y = upgradeBG.Y - upgradeIcon.MaxHeight / 2;
            upgradeDetailsBG.Y = upgradeBG.Y + 40;
            titleText.X = (float)upgradeDetailsBG.X + (float)5;
            titleText.Y = (float)upgradeDetailsBG.Y + (float)15;
            titleTextShadow.X = titleText.X + 2;
            titleTextShadow.Y = titleText.Y + 2;
            totalHeight += titleText.TextHeight;
            // The title height is rounded to the nearest 10, with halves rounded up: 34 gives 30
            // and 35 gives 40. A title at Y 75 that is 34 high puts the description at 75 + 30 +
            // 10 = 115.
            int roundedHeight_titleText = (int)Math.Round((double)(titleText.TextHeight / 10), MidpointRounding.AwayFromZero) * 10;
            descriptionText.X = (float)titleText.X;
            descriptionText.Y = (float)titleText.Y + roundedHeight_titleText + 10;
            descriptionTextShadow.X = descriptionText.X + 2;
            descriptionTextShadow.Y = descriptionText.Y + 2;
            totalHeight += descriptionText.TextHeight + 10;

            costText.X = (float)titleText.X;
            costText.Y = (float)descriptionText.Y + (float)descriptionText.TextHeight + (float)(5);
            // Cost and requirement heights count toward the stack only when those texts are shown,
            // mirroring what UpdateDetails attached.
            if ((upgradeDef != null) && (!upgradeDef.IsPurchased))
            {
                totalHeight += costText.TextHeight;
            }
            costTextShadow.X = costText.X + 2;
            costTextShadow.Y = costText.Y + 2;
            requirementsText.X = (float)titleText.X;

            // Purchased upgrades show no cost, so their requirement line moves up to sit directly
            // under the description.
            requirementsText.Y = (upgradeDef == null || !upgradeDef.IsPurchased) ? (float)(costText.Y + costText.TextHeight)
                : descriptionText.Y + descriptionText.TextHeight;

            requirementsTextShadow.X = requirementsText.X + 2;
            requirementsTextShadow.Y = requirementsText.Y + 2;
            if (!requirementsMet)
            {
                totalHeight += requirementsText.TextHeight;
            }
            effectText.X = (float)titleText.X;
            // In upgrade mode the message is detached, so the effect text starts at the top of the
            // holder.
            effectText.Y =  (emptyDescriptionMessage.HasParent) ? emptyDescriptionMessage.TextHeight + 20 : 0;
            effectTextShadow.X = effectText.X + 2;
            effectTextShadow.Y = effectText.Y + 2;
            // The scroll pane begins 10 below the stacked texts. totalHeight uses the unrounded
            // title height.
            effectTextScrollPane.Y = ((float)titleText.Y + totalHeight + 10);

            // An unpurchased upgrade's background is 380 − (75 + 5) = 300 tall, which leaves room
            // for the button below it.
            upgradeDetailsBG.Height = (upgradeDef != null && upgradeDef.IsPurchased) ? (MAX_TEXTBOX_HEIGHT) : MAX_TEXTBOX_HEIGHT - (buyButton.Height + 5);

            UpdateEffectScrollHeight();

            // The holder's origin is the button's center, here (−82.5, −37.5) for the 165×75
            // button, so scaling the holder pulses around that center.
            buyButton.X = -buyButton.Width / 2;
            buyButton.Y = -buyButton.Height / 2;
            // The price is shifted left by half the coin icon's width plus 3, so the price and
            // coin pair is centered; the coin sits 3 pixels to the right of the price.
            buyButtonPrice.X = -buyButtonPrice.TextWidth / 2 - buyButtonCoinIcon.Width / 2 - 3;
            buyButtonPrice.Y = -buyButtonPrice.TextHeight / 2 + 10;
            buyButtonHeader.X = -buyButtonHeader.TextWidth / 2;
            buyButtonHeader.Y = -buyButtonHeader.TextHeight / 2 - 19;
            buyButtonHeaderShadow.X = buyButtonHeader.X + 2;
            buyButtonHeaderShadow.Y = buyButtonHeader.Y + 2;
            buyButtonPriceShadow.X = buyButtonPrice.X + 2;
            buyButtonPriceShadow.Y = buyButtonPrice.Y + 2;
            buyButtonCoinIcon.X = buyButtonPrice.X + buyButtonCoinIcon.Width / 2 + buyButtonPrice.TextWidth + 3;
            buyButtonCoinIcon.Y = buyButtonPrice.Y + buyButtonPrice.TextHeight / 2;

            // The button's top edge ends up 10 pixels below the background, and X = (270 − 165)/2
            // + 82.5 = 135 centers it on the background.
            buyButtonHolder.Y = upgradeDetailsBG.Y + upgradeDetailsBG.Height + 10 - buyButton.Y;
            buyButtonHolder.X = (upgradeDetailsBG.Width - buyButton.Width) / 2 - buyButton.X;
        }
    }
}
