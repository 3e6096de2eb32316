/*
 * Drives one loot card from an opened chest, from a face-down or face-up start to being dismissed
 * off-screen. Init fills the face from a ChestCardDef and resets every per-card flag, so it must
 * run before any flip, hover or click handling. Clicking the back moves the card to screen center
 * and starts two parallel parts: a two-half horizontal scale flip and a rarity-colored glow.
 * FlipTransitionComplete marks the card flipped only after both parts have reported. Later clicks
 * on the face run the card's loot action (equip text, or the duplicate stamp and disenchant mask
 * sweep) and then Dismiss, which tweens the card to dismissY and calls HideCard. Shared flags
 * (flipAllowed, flipped, actionTaken, waiting, dupStampShown, allowBringToFront) gate which click
 * or hover handler may act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using Engine.Core;
using CrusadersGame;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Loot;
using Color = UnityEngine.Color;
using Rect = UnityEngine.Rect;

namespace CrusadersGame.GameScreen.Loot
{
    public class ChestCard : ChestItem {

        /// <summary>
        /// Font names shared by every card and filled once on the first getProperty call, so the
        /// UISettings.UseLargeCard value at that moment picks the fonts for all later cards.
        /// </summary>
        private static Dictionary<string, string> properties = new Dictionary<string, string>();
        /// <summary>
        /// Shared mask layer: StartDisenchantAnimation puts the face holder, the hero holder and
        /// the mask box on this same layer.
        /// </summary>
        private const int MASK_LAYER = 2;
        private const float LARGE_CARD_SCALE = 1.4f;
        private float internalCardScale = 1f;

        /// <summary>
        /// 1.4 when large cards are on, otherwise 1; Init and Position multiply sizes and offsets
        /// by it.
        /// </summary>
        public static float CardScale {
            get {
                return (UISettings.UseLargeCard) ? LARGE_CARD_SCALE : 1;
            }
        }

        /// <summary>
        /// The constructor sizes the icon box as 64 times this value, truncated: 64 * 1.8 = 115.2
        /// gives 115, and 64 * 1.2 = 76.8 gives 76.
        /// </summary>
        public static float CardIconScale {
            get {
                return (UISettings.UseLargeCard) ? 1.8f : 1.2f;
            }
        }


        protected Engine.Display.UniformScaledGraphic icon;
        protected GoldCardSheen goldCardSheen;

        /// <summary>
        /// Black box set to alpha 0.7 and placed behind the card by AddDarkenLayer once the flip
        /// half finishes; clicks on it count as face clicks.
        /// </summary>
        protected Engine.Display.Drawable darkenLayer = new Engine.Display.Drawable();

        protected ChestCardBG background = new ChestCardBG();
        /// <summary>
        /// Holds every face element, so ToggleMainCardElements can add or remove the whole face as
        /// one child.
        /// </summary>
        protected Engine.Display.Drawable backgroundHolder = new Engine.Display.Drawable();
        /// <summary>
        /// Set by EnableFlip; CardBackClicked and Click do nothing while it is false.
        /// </summary>
        protected bool flipAllowed;
        /// <summary>
        /// Set only when the animated stamp bounce finishes; FlipCardClicked will not start a
        /// disenchant before then.
        /// </summary>
        protected bool dupStampShown;
        /// <summary>
        /// flipFlip and flipFlash record the two reveal parts (flip tween and glow);
        /// FlipTransitionComplete finishes the flip only when both are true.
        /// </summary>
        protected bool flipFlip;
        protected bool flipFlash;
        protected bool flipped;
        /// <summary>
        /// While false, a face click performs the loot action; once true, a face click dismisses
        /// the card.
        /// </summary>
        protected bool actionTaken;
        /// <summary>
        /// True from the back click until FlipDoneInternal; while set, hover raise and lower are
        /// ignored.
        /// </summary>
        private bool flipping;
        protected Engine.Display.Drawable cardBack = new Engine.Display.Drawable("LootCardBack");
        protected Engine.Display.Drawable duplicateStamp = new Engine.Display.Drawable("LootCard_DuplicateStamp");
        protected CardHeroHolder heroHolder = new CardHeroHolder();
        protected DrawableButton closeButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
        protected Engine.Display.Drawable disenchantMask = new Engine.Display.Drawable();
        protected EffectGlowBoxFlash reveal = new EffectGlowBoxFlash();
        protected Engine.Display.Drawable rarityDescription = new Engine.Display.Drawable();
        protected Engine.Display.Drawable durationText = new Engine.Display.Drawable();
        protected Engine.Display.Drawable itemTitle = new Engine.Display.Drawable();
        protected Engine.Display.Drawable itemTitleShadow = new Engine.Display.Drawable();
        protected Engine.Display.Drawable description = new Engine.Display.Drawable();
        protected Engine.Display.Drawable flavorText = new Engine.Display.Drawable();
        private Engine.Display.Drawable equippedText = new Engine.Display.Drawable();
        protected Engine.Display.Drawable lockIcon = new Engine.Display.Drawable("UI_LockIcon");
        /// <summary>
        /// Resting position recorded in ItemAppeared; the hover slide and MoveCardBack return the
        /// card to it.
        /// </summary>
        private float shiftStartY;
        private float shiftStartX;
        /// <summary>
        /// Total time of the hover shift; each of its two slides takes half.
        /// </summary>
        private float shiftTime = 0.2f;
        /// <summary>
        /// Child index the card moves to at the midpoint of the hover shift.
        /// </summary>
        private int shiftToIndex;
        /// <summary>
        /// Y target for Dismiss, set per card type in Init; types not listed there keep the last
        /// value set, which starts at -200.
        /// </summary>
        private float dismissY = -200;

        /// <summary>
        /// True while the disenchant sweep runs, so a second click neither restarts it nor takes
        /// the plain dismiss path.
        /// </summary>
        private bool waiting;

        protected CrusadersGame.Defs.ChestCardDef lootDef;

        protected CrusadersGame.Defs.HeroDef hero;
        private bool allowBringToFront;
        /// <summary>
        /// Called from CardBackClicked before the card is raised and moved.
        /// </summary>
        public Action<ChestCard> OnFlip;
        public Action OnDisenchantFinished;

        private SimpleTween disenchantTween = new SimpleTween();
        private SimpleTween flipTween = new SimpleTween();

        /// <summary>
        /// If active, stopped when a finished disenchant card is dismissed by a click.
        /// </summary>
        public SimpleTimer autoDismissTimer = new SimpleTimer();

        /// <summary>
        /// Multiplies the flip-half durations (0.1 s each at 1) and the glow duration (0.7 s at 1).
        /// </summary>
        private float testFlipSpeedMult = 1f;
        /// <summary>
        /// Runs the disenchant sequence: StartDisenchantAnimation registers one wait, ends it when
        /// the tween finishes, and calls Go; DisenchantAnimationFinished is the completion
        /// callback.
        /// </summary>
        private CountWaiter deWaiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);
        private CountWaiter heroHolderMoveWaiter = new CountWaiter(CountWaiter.CountWaiterMode.Simple);
        /// <summary>
        /// Stops ShowEquippedText from starting its tweens again while they are still running.
        /// </summary>
        private bool waitingOnEquipText;
        private SimpleTween equipScaleXTween = new SimpleTween();
        private SimpleTween equipScaleYTween = new SimpleTween();
        private SimpleTween stampTween = new SimpleTween();

        /// <summary>
        /// Builds the child tree once; Init fills the content for each card. It wires the back to
        /// CardBackClicked, and the face holder, darken layer, hero holder and close button to
        /// FlipCardClicked.
        /// </summary>
        public ChestCard() {
            icon = new Engine.Display.UniformScaledGraphic(null, (int)(64 * ChestCard.CardIconScale), (int)(64 * ChestCard.CardIconScale), ChestCard.CardIconScale);

            // For non-English languages, the stamp graphic is replaced by localized red text
            // inside an empty container.
            if (GameSettings.LanguageID != (int)Language.English) {
                duplicateStamp = new Engine.Display.Drawable();

                Engine.Display.Drawable duplicateStampText = new Engine.Display.Drawable();
                duplicateStamp.addChild(duplicateStampText);

                duplicateStampText.Tint = Color.red;
                duplicateStampText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("chest_card_animation_duplicate_stamp"), "Grobold36", "left", 1f);
                // Puts the text's center on the container's origin, so the 10-degree rotation and
                // scale set later act around the text's middle.
                duplicateStampText.X = -duplicateStampText.TextWidth / 2f;
                duplicateStampText.Y = -duplicateStampText.TextHeight / 2f;
            }

            SetGameObjectName("ChestCard");
            darkenLayer.Alpha = 0.7f;

            // Hovering raises the card and leaving it lowers the card again; both handlers check
            // appearComplete, flipping and allowBringToFront first.
            cardBack.Events.MouseDown += CardBackClicked;
            Events.AddMouseRollOver(BringCardToFront);
            Events.AddMouseRollOut(MoveCardBack);

            // Gives the face holder a hit area of the card's size in its own coordinates.
            backgroundHolder.AdditionalMouseRect = new Rect(0, 0, CardWidth, CardHeight);
            backgroundHolder.Events.MouseDown += FlipCardClicked;
            closeButton.OnClick = () => {
                FlipCardClicked(null);
            };
            darkenLayer.Events.MouseDown += FlipCardClicked;
            heroHolder.Events.MouseDown += FlipCardClicked;
            closeButton.MatchTextSize = false;
            closeButton.SetWidth(130);

            // Clicks on the face's texts and icon go to the holder as one target and its
            // FlipCardClicked handler.
            backgroundHolder.MouseChildren = false;
            appearComplete = false;
            goldCardSheen = new GoldCardSheen(background);
            goldCardSheen.MouseEnabled = false;
            goldCardSheen.MouseChildren = false;

            // The add order sets the draw order: background at the bottom, then the rarity line,
            // icon, title shadow under the title, duration, description and flavor text on top.
            backgroundHolder.addChild(background);
            backgroundHolder.addChild(rarityDescription);
            backgroundHolder.addChild(icon);
            backgroundHolder.addChild(itemTitleShadow);
            backgroundHolder.addChild(itemTitle);
            backgroundHolder.addChild(durationText);
            backgroundHolder.addChild(description);
            backgroundHolder.addChild(flavorText);
        }

        public Engine.Display.UniformScaledGraphic Icon {
            get {
                return icon;
            }
        }

        public CrusadersGame.Defs.ChestCardDef GetLootDef() {
            return lootDef;
        }

        /// <summary>
        /// Inserts the face holder at startIndex; the default -1 becomes NumChildren - 1, which
        /// puts it just under the current top child. For example, with only the sheen attached, the
        /// holder goes to index 0 and the sheen is then moved back on top for golden cards. Turning
        /// the face off also stops the sheen.
        /// </summary>
        private void ToggleMainCardElements(bool on, int startIndex = -1) {
            if (startIndex == -1)
                startIndex = NumChildren - 1;
            
            if (on) {
                addChildAt(backgroundHolder, startIndex);
                if (lootDef.CardGolden) {
                    StartGoldCardSheen();
                }
            }
            else {
                removeChild(backgroundHolder);
                StopGoldCardSheen();
            }

            
        }

        /// <summary>
        /// Removing the sheen and adding it again puts it on top of the card's other children, even
        /// if it was already attached.
        /// </summary>
        private void StartGoldCardSheen() {
            removeChild(goldCardSheen);
            addChild(goldCardSheen);
            goldCardSheen.Start();
        }

        public void StartSheenIfGoldCard() {
            if (lootDef != null && lootDef.CardGolden) {
                StartGoldCardSheen();
            }
        }

        public void StopGoldCardSheen() {
            removeChild(goldCardSheen);
            goldCardSheen.Stop();
        }

        /// <summary>
        /// Resets the card for a new def, so one instance can be reused. It clears all flags,
        /// rebuilds the face texts, shows the face or the back, detaches overlays left over from a
        /// previous use, picks the dismiss direction and calls Position.
        /// </summary>
        public void Init(CrusadersGame.Defs.ChestCardDef lootDef, bool faceUp = false) {
            removeChild(lockIcon);

            appearComplete = false;
            this.lootDef = lootDef;
            flipAllowed = false;
            allowBringToFront = false;
            CanShow = false;
            flipped = false;
            actionTaken = false;
            flipFlip = false;
            flipFlash = false;

            hero = null;

            // Clears masking that a previous disenchant left on the holders.
            heroHolder.Masked = false;
            backgroundHolder.Masked = false;
            // The background must be set up before the sheen's Layout, because the sheen was built
            // over this background.
            background.Init(lootDef.CardRarity, lootDef.CardGolden, lootDef.ChestCardType);
            goldCardSheen.Layout();
            if (lootDef.CardGolden) {
                StartGoldCardSheen();
            }
            else {
                StopGoldCardSheen();
            }

            background.ScaleX = ChestCard.CardScale;
            background.ScaleY = ChestCard.CardScale;
            cardBack.ScaleX = ChestCard.CardScale;
            cardBack.ScaleY = ChestCard.CardScale;
            goldCardSheen.ScaleX = ChestCard.CardScale;
            goldCardSheen.ScaleY = ChestCard.CardScale;

            icon.SetGraphicByID(lootDef.CardGraphic);

            // Sets the rarity line in a 200 * scale area first. If it renders wider than 140 *
            // scale, it is set again in a 140 * scale area with the smaller font. At scale 1, a
            // 150-wide line takes the small font.
            rarityDescription.TextAreaWidth = 200 * ChestCard.CardScale;
            rarityDescription.SetText(GetRarityDescripiton(lootDef), getProperty("rarityFont"), "left", 1f);
            if (rarityDescription.TextWidth > 140 * ChestCard.CardScale) {
                rarityDescription.TextAreaWidth = 140 * ChestCard.CardScale;
                rarityDescription.SetText(GetRarityDescripiton(lootDef), getProperty("rarityFontSmall"), "left", 1f);
            }
            rarityDescription.SetTint(ChestCardBG.GetRarityTextColor(lootDef.CardRarity));
            string titleText = lootDef.CardName;
            // Only material cards with an amount above 1 get a suffix; an amount of 3 gives
            // "<name> x3".
            if (lootDef.ChestCardType == CardType.CraftingMaterial && lootDef.CardMaterialAmount > 1) {
                titleText += " x" + lootDef.CardMaterialAmount;
            }

            itemTitle.TextAreaWidth = 175 * ChestCard.CardScale;
            itemTitleShadow.TextAreaWidth = 175 * ChestCard.CardScale;
            itemTitle.SetText(titleText, getProperty("titleFont"), "center", .75f);
            itemTitleShadow.SetText(titleText, getProperty("titleFont"), "center", .75f);
            // A title taller than 10 is set again in the small title font, and so is its shadow,
            // so the two stay the same.
            if (itemTitle.TextHeight > 10) {
                itemTitle.SetText(titleText, getProperty("titleFontSmall"), "center", .75f);
                itemTitleShadow.SetText(titleText, getProperty("titleFontSmall"), "center", .75f);
            }
            // Brownish shadow; Position puts it 1 pixel right and down of the title.
            itemTitleShadow.Tint = new Color(0.56f, 0.24f, 0f);

            // Order of precedence: a duration wins over a legendary level, and neither gives empty
            // text, which clears the text from a previous card.
            if (lootDef.CardDuration > 0) {
                durationText.SetText("Lasts " + Utils.FormatTime(lootDef.CardDuration), getProperty("durationFont"), "left", 1f);
            }
            else if (lootDef.LegendaryLevel > 0) {
                durationText.SetText("Level " + lootDef.LegendaryLevel, getProperty("durationFont"), "left", 1f);
            }
            else {
                durationText.SetText(string.Empty, getProperty("durationFont"), "left", 1f);
            }

            List<string> effectStrings = null;
            // Without an effect source, the raw effect strings are shown. With a source, each
            // effect is expanded through an EffectDescription, with a leveling replacement when
            // the key carries one.
            if (lootDef.CardEffectSource == null) {
                effectStrings = lootDef.CardEffects.Select(p => p.EffectString).ToList();
            }
            else {
                effectStrings = new List<string>();
                foreach (ChestCardDef.EffectKeyInfo effectKey in lootDef.CardEffects) {
                    EffectDescription effectDescription = new EffectDescription(null, lootDef.CardEffectSource, EffectDescription.DescriptionType.Normal);
                    if (effectKey.LevelingParam.HasValue) { 
                        string paramName = null;
                        if (effectKey.LevelingParam.Value.Info != null) {
                            paramName = effectKey.LevelingParam.Value.Info.EffectParam.Name;
                        }
                        effectDescription.AddLevelReplacementInfo(paramName, effectKey.LevelingParam.Value);
                    }
                    effectDescription.InitFromEffectString(effectKey.EffectString, effectKey.EffectData);
                    string effectDesc = effectDescription.GetDescription();
                    // Trinkets whose source is a LootDef with Count above 1 also get a
                    // total-amount text computed from that count.
                    if (lootDef.ChestCardType == CardType.Trinket && lootDef.CardEffectSource is LootDef) {
                        LootDef loot = (LootDef)lootDef.CardEffectSource;
                        if(loot.Count > 1) {
                            effectDesc += effectDescription.GetTotalDescription(" ($amount% total)", loot.Count);
                        }
                    }
                    effectStrings.Add(effectDesc);
                }
            }
            // With a legendary level, only the second effect line gets the prefix; a card with
            // fewer than two lines is left unchanged.
            if(lootDef.LegendaryLevel > 0) {
                if(effectStrings.Count >= 2) {
                    effectStrings[1] = "{Legendary:} " + effectStrings[1];
                }
            }
            description.TextAreaWidth = 175 * ChestCard.CardScale;
            description.SetTint(Color.yellow);
            // Effects are separated by a blank line; highlighted parts use the legendary border
            // color.
            description.SetTextWithHighlightFormating(string.Join("\n\n", effectStrings.ToArray()), ChestCardBG.GetRarityBorderColor(Rarity.Legendary), getProperty("descriptionFont"), "center", 0.75f);

            flavorText.TextAreaWidth = 175 * ChestCard.CardScale;
            flavorText.SetText(lootDef.CardDescription, getProperty("flavorFont"), "center", .75f);
            // A null hero later makes FlipDoneInternal mark equip and disenchant cards as already
            // acted on.
            hero = CrusadersGameDataSet.Instance.GetHeroDefByID(lootDef.CardHeroID);

            if (faceUp) {
                ToggleMainCardElements(true);
            }
            else {
                // Face-down start: the face is detached and the back is added on top.
                ToggleMainCardElements(false);
                addChild(cardBack);
            }

            // Detaches overlays that a previous use of this card may have added, such as the
            // darken layer, stamp, mask, close button, glow and hero holder.
            if (darkenLayer.Parent != null)
                darkenLayer.Parent.removeChild(darkenLayer);
            if (duplicateStamp.Parent != null)
                duplicateStamp.Parent.removeChild(duplicateStamp);
            if (disenchantMask.Parent != null)
                disenchantMask.Parent.removeChild(disenchantMask);
            if (closeButton.Parent != null)
                closeButton.Parent.removeChild(closeButton);
            if (reveal.Parent != null)
                reveal.Parent.removeChild(reveal);
            if (heroHolder.Parent != null)
                heroHolder.Parent.removeChild(heroHolder);

            heroHolder.ScaleY = heroHolder.ScaleX = 1;

            // Gold, buff and warp cards leave upward to twice the card height above the origin
            // line. Trinket, gear, material and recipe cards leave downward past the bottom of the
            // screen.
            switch (lootDef.ChestCardType) {
                case CardType.Gold:
                case CardType.Buff:
                case CardType.Warp:
                    dismissY = -FullHeight * 2;
                    break;
                case CardType.Trinket:
                case CardType.Gear:
                case CardType.CraftingMaterial:
                case CardType.Recipe:
                    dismissY = GameSettings.ScreenHeight + FullHeight;
                    break;
            }

            // The lock icon was removed at the top of Init, so it appears only while the current
            // def is blocked.
            if(lootDef.IsCurrentlyBlocked) {
                backgroundHolder.addChild(lockIcon);
            }
            Position();
        }

        /// <summary>
        /// Lays out face elements in the holder's coordinates, where (0,0) is the card's top-left;
        /// PositionBG then shifts the holder so the card centers on this item's origin. The area
        /// below 178 * scale holds the description and flavor text, centered together. For example,
        /// at scale 1 with height 250 and 50 of text, the description starts at 178 + (72 - 50) / 2
        /// = 189.
        /// </summary>
        public void Position() {
            int width = CardWidth;
            int height = CardHeight;
            PositionBG();

            cardBack.X = -width / 2;
            cardBack.Y = -height / 2;
            // Right-aligned, with a 12 * scale margin from the card's right edge.
            rarityDescription.X = width - rarityDescription.TextWidth - 12f * CardScale;
            rarityDescription.Y = 10f * CardScale;

            itemTitle.X = (width - itemTitle.TextAreaWidth) / 2;
            itemTitle.Y = 42f * CardScale;
            itemTitleShadow.X = itemTitle.X + 1;
            itemTitleShadow.Y = itemTitle.Y + 1;

            icon.X = (width - icon.MaxWidth) / 2;
            icon.Y = (height - icon.MaxHeight) / 2 - 15f * CardScale;

            int descriptionHeight = (int)(178 * CardScale);
            int summaryHeight = height - descriptionHeight;
            durationText.X = (width - durationText.TextWidth) / 2;
            // Bottom of the duration text sits on the line where the description area begins.
            durationText.Y = descriptionHeight - durationText.TextHeight;
            float textPadding = 3f * CardScale;
            float totalHeight = description.TextHeight + flavorText.TextHeight + textPadding;
            description.X = (width - description.TextAreaWidth) / 2;
            description.Y = descriptionHeight + (summaryHeight - totalHeight) / 2;
            flavorText.X = (width - flavorText.TextAreaWidth) / 2;
            flavorText.Y = description.Y + description.TextHeight + textPadding;

            goldCardSheen.X = backgroundHolder.X;
            goldCardSheen.Y = backgroundHolder.Y;

            lockIcon.X = width - 30;
            lockIcon.Y = 160 * CardScale;
        }

        /// <summary>
        /// Fills the font table on the first call; an unknown key returns an empty string.
        /// </summary>
        private string getProperty(string key) {
            if(properties.Count == 0) {
                GenerateProperties();
            }
            if(!properties.ContainsKey(key))
                return string.Empty;
            return properties[key];
        }

        /// <summary>
        /// Adds keys without checking, so it relies on getProperty calling it only while the table
        /// is empty.
        /// </summary>
        private void GenerateProperties() {
            if(UISettings.UseLargeCard) {
                properties.Add("rarityFontSmall", "Grobold16");
                properties.Add("rarityFont", "Grobold20");
                properties.Add("titleFont", "Grobold26");
                properties.Add("titleFontSmall", "Grobold22");
                properties.Add("durationFont", "Grobold20");
                properties.Add("descriptionFont", "Verdana16");
                properties.Add("flavorFont", "Verdana14");
            }
            else {
                properties.Add("rarityFontSmall", "Grobold13");
                properties.Add("rarityFont", "Grobold14");
                properties.Add("titleFont", "Grobold20");
                properties.Add("titleFontSmall", "Grobold19");
                properties.Add("durationFont", "Grobold18");
                properties.Add("descriptionFont", "Verdana11");
                properties.Add("flavorFont", "Verdana9");
            }
        }

        /// <summary>
        /// Offsets the face by half the card size, so it centers on the item's origin, where the
        /// back also sits.
        /// </summary>
        private void PositionBG() {
            backgroundHolder.X = -CardWidth / 2;
            backgroundHolder.Y = -CardHeight / 2;
            backgroundHolder.MatchToSpriteWithChildren();
        }

        /// <summary>
        /// Taken from the card back's Width and Height, truncated to whole pixels.
        /// </summary>
        public int CardWidth {
            get {
                return (int)cardBack.Width;
            }
        }

        public int CardHeight {
            get {
                return (int)cardBack.Height;
            }
        }

        /// <summary>
        /// Background bounds scaled by CardScale; used to size the glow and the disenchant mask and
        /// to place the close button.
        /// </summary>
        public int FullWidth {
            get {
                Rect rect = background.getBounds(false);
                return (int)(rect.width * ChestCard.CardScale);
            }
        }

        public int FullHeight {
            get {
                Rect rect = background.getBounds(false);
                return (int)(rect.height * ChestCard.CardScale);
            }
        }

        /// <summary>
        /// Legendary catalyst materials get their own label. Every other card joins a rarity key
        /// and a type key with a space; for example, a golden Rare Gear card looks up
        /// "rarity_golden_rare" and "loot_type_gear".
        /// </summary>
        public string GetRarityDescripiton(CrusadersGame.Defs.ChestCardDef lootDef) {
            if(lootDef.ChestCardType == CardType.CraftingMaterial ) {
                CraftingMaterialDef material = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(lootDef.CardMaterialID);
                if(material.Type == CraftingMaterialDef.MaterialType.LegendaryCatalyst) {
                    return CrusadersGameDataSet.Instance.GetTextDefineByKey("loot_type_catalyst");
                }
            }

            string rarityDesc = string.Empty;
            switch(lootDef.CardRarity) {
                case Rarity.Common:
                    rarityDesc = "rarity_common";
                    break;
                case Rarity.Uncommon:
                    rarityDesc = "rarity_uncommon";
                    break;
                case Rarity.Rare:
                    rarityDesc = (lootDef.CardGolden) ? "rarity_golden_rare" : "rarity_rare";
                    break;
                case Rarity.Epic:
                    rarityDesc = (lootDef.CardGolden) ? "rarity_golden_epic" : "rarity_epic";
                    break;
                case Rarity.Legendary:
                    rarityDesc = (lootDef.CardGolden) ? "rarity_golden_legendary" : "rarity_legendary";
                    break;
            }

            string typeDesc = string.Empty;
            switch(lootDef.ChestCardType) {            
                case CardType.Gold:
                    typeDesc = "loot_type_gold";
                    break;
                case CardType.Buff:
                    typeDesc = "loot_type_buff";
                    break;
                case CardType.Trinket:
                    typeDesc = "loot_type_trinket";
                    break;
                case CardType.Gear:
                    typeDesc = "loot_type_gear";
                    break;
                case CardType.Warp:
                    typeDesc = "loot_type_warp";
                    break;
                case CardType.CraftingMaterial:
                    typeDesc = "loot_type_material";
                    break;
                case CardType.Recipe:
                    typeDesc = "loot_type_recipe";
                    break;
            }

            return CrusadersGameDataSet.Instance.GetTextDefineByKey(rarityDesc) + " " + CrusadersGameDataSet.Instance.GetTextDefineByKey(typeDesc);
        }

        /// <summary>
        /// Sends a click to the back or face handler. CardBackClicked turns flipAllowed off, so
        /// after a flip this does nothing until EnableFlip is called again.
        /// </summary>
        public void Click() {
            if (flipAllowed) {
                if (flipped)
                    FlipCardClicked(null);
                else
                    CardBackClicked(null);
            }
        }

        /// <summary>
        /// Marks the flip as running and disables flip and hover, so repeated clicks are ignored.
        /// It raises the card above its siblings, straightens it, and tweens it to screen center;
        /// ShowCard starts the reveal when the move ends.
        /// </summary>
        public void CardBackClicked(Drawable d) {
            if (flipAllowed) {
                if (!flipped) {
                    flipping = true;
                    SoundPlayer.Instance.PlaySound(64, 0.5f);
                    if (OnFlip != null) {
                        OnFlip(this);
                    }
                    Parent.setChildIndex(this, Parent.NumChildren - 1);
                    DisableFlip();
                    EndFloat();
                    RotateTo(0, null, 0.2f);
                    MoveTo(GameSettings.ScreenWidth / 2, GameSettings.ScreenHeight / 2, ShowCard, 0.2f);
                }
            }
        }

        /// <summary>
        /// Face clicks before the flip completes are ignored. Until the action is taken, an equip
        /// card shows its equipped text and marks the action done. A disenchant card starts its
        /// sweep, but only after the stamp bounce and not while a sweep is running. Cards with any
        /// other action were marked done in FlipDoneInternal, so their first click dismisses.
        /// </summary>
        public void FlipCardClicked(Drawable d) {
            if (flipped) {
                if (!actionTaken) {
                    if (lootDef.CardLootAction == "equip") {
                        heroHolder.SetEquippedText(CrusadersGameDataSet.Instance.GetTextDefineByKey("chest_card_animation_equipped"));
                        actionTaken = true;
                        SoundPlayer.Instance.PlaySound(72, 0.5f);
                    }
                    else if (dupStampShown && lootDef.CardLootAction == "disenchant" && !waiting) {
                        StartDisenchantAnimation();

                        waiting = true;
                    }
                }
                else {
                    // Both branches dismiss; a disenchant card that is not waiting also stops an
                    // active auto-dismiss timer first.
                    if (lootDef.CardLootAction == "disenchant" && !waiting) {
                        if (autoDismissTimer.Active) {
                            autoDismissTimer.Stop();
                        }
                        Dismiss();
                    }
                    else {
                        Dismiss();
                    }
                }
            }
        }

        public void AllowBringToFront() {
            allowBringToFront = true;
        }

        /// <summary>
        /// Hover raise: it enlarges the card slightly and, if the card is not already the top
        /// child, plays the slide that moves it to the top.
        /// </summary>
        public void BringCardToFront(Drawable d) {
            if (appearComplete) {

                if (!flipping && allowBringToFront) {
                    SoundPlayer.Instance.PlaySound(64, 0.5f);
                    ScaleTo(ScaleX, 1.05f, 0.15f);
                    shiftToIndex = Parent.NumChildren - 1;
                    if (Parent.getChildIndex(this) != Parent.NumChildren - 1) {
                        PlayShiftAnimation(0.2f);
                    }
                }
            }
        }

        /// <summary>
        /// Hover release: it slides back to the resting position and moves down to NumChildren - 1
        /// - topCardOffset when that is above 0. With 5 siblings and an offset of 1, the card goes
        /// to index 3.
        /// </summary>
        public void MoveCardBack(Drawable d) {
            if (appearComplete) {
                if (!flipping && allowBringToFront) {
                    MoveToInternal(shiftStartX, shiftStartY, null, 0.2f);

                    int newIndex = Parent.NumChildren - 1 - topCardOffset;
                    if (newIndex > 0) {
                        shiftToIndex = newIndex;
                        Parent.setChildIndex(this, newIndex);
                    }
                    ScaleTo(ScaleX, 1, 0.15f);
                }
            }
        }

        /// <summary>
        /// Slides 50 pixels left over half the time. ShiftTop then changes the depth at the
        /// midpoint and slides back over the other half, so the card looks pulled out and
        /// reinserted.
        /// </summary>
        public void PlayShiftAnimation(float time) {
            shiftTime = time;
            new SimpleTween((float x) => {
                X = x;
            }, SimpleTween.EaseLinear, shiftStartX, shiftStartX - 50, shiftTime / 2, true).OnFinish = ShiftTop;
        }
        private void ShiftTop() {
            
            // Clamped because the parent may have fewer children than when the index was chosen.
            shiftToIndex = Math.Min(shiftToIndex, Parent.NumChildren - 1);
            // The depth change is skipped if hover was disabled during the first slide, for
            // example by a click.
            if(allowBringToFront)
                Parent.setChildIndex(this, shiftToIndex);
            
            SimpleTween shiftBackTween = new SimpleTween((float x) => {
                X = x;
            }, SimpleTween.EaseLinear, shiftStartX - 50, shiftStartX, shiftTime / 2, true);
        }

        /// <summary>
        /// Second flip half: the back is removed, and the face is inserted at index 0, under
        /// anything already attached such as the glow. ScaleX then grows from 0 to 1, and the end
        /// reports the "flip" part.
        /// </summary>
        public void FlipToFrontMidpoint() {
            if (flipTween.Active) {
                flipTween.Stop();
            }
            removeChild(cardBack);

            int index = 0;
            
            ToggleMainCardElements(true, index);

            PositionBG();

            flipTween.Init((float scaleX) => {
                ScaleX = scaleX;
            }, SimpleTween.EaseLinear, 0, 1, 0.1f * testFlipSpeedMult);
            flipTween.OnFinish = delegate {
                FlipTransitionComplete("flip");
            };
        }
        /// <summary>
        /// First flip half: ScaleX goes from -1 to 0, then FlipToFrontMidpoint swaps in the face.
        /// </summary>
        public void FlipToFront() {
            if (flipTween.Active) {
                flipTween.Stop();
            }
            flipTween.Init((float scaleX) => {
                ScaleX = scaleX;
            }, SimpleTween.EaseLinear, -1, 0, 0.1f * testFlipSpeedMult);
            flipTween.OnFinish = FlipToFrontMidpoint;
        }
        /// <summary>
        /// The flip and flash parts can arrive in either order. The flip part raises the card and
        /// adds the darken layer. Once both are in, hover is turned off, the loot state is set and
        /// the close button is centered under the card.
        /// </summary>
        public void FlipTransitionComplete(string source) {
            if (source == "flip") {
                flipFlip = true;
                Parent.setChildIndex(this, Parent.NumChildren - 1);
                AddDarkenLayer();
            }
            if (source == "flash") {
                flipFlash = true;
            }

            if (flipFlip && flipFlash) {
                allowBringToFront = false;
                FlipDoneInternal(); 
                addChild(closeButton);
                closeButton.X = backgroundHolder.X + (CardWidth - closeButton.Width) / 2;
                closeButton.Y = 10 + FullHeight / 2;

            }
        }

        /// <summary>
        /// Sets the flipped state and the loot-action state without the animation, the darken layer
        /// or the close button.
        /// </summary>
        public void FakeFlipDone() {
            FlipDoneInternal();
        }

        /// <summary>
        /// Chooses the button label and whether a click still has an action to perform. Equip and
        /// disenchant cards wait for an action only when they have a hero to show; disenchant cards
        /// also get the duplicate stamp.
        /// </summary>
        private void FlipDoneInternal() {
            flipping = false;
            flipped = true;
            switch (lootDef.CardLootAction) { 
                case "equip":
                    setCloseButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("open_chest_dialog_card_equip_button"));
                    if (hero != null) {
                        actionTaken = false;
                        ShowEquippedHero();
                    }
                    else {
                        actionTaken = true;
                    }
                    break;
                case "disenchant":
                    setCloseButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("open_chest_dialog_card_absorb_power_button"));
                    if (hero != null) {
                        actionTaken = false;
                        ShowEquippedHero();
                        ShowDuplicateStamp();
                    }
                    else {
                        actionTaken = true;
                    }
                    break;
                case "activate":
                    setCloseButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("open_chest_dialog_card_activate_button"));
                    actionTaken = true;
                    break;
                default:
                    setCloseButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("open_chest_dialog_card_claim_button"));
                    actionTaken = true;
                    break;
            }
        }

        private void setCloseButtonText(string text) {
            closeButton.SetButtonText(text, "Grobold14", "left", 1f);
        }

        /// <summary>
        /// Keeps the current x and tweens to dismissY, then HideCard runs. Because it goes through
        /// the MoveTo override, hover is turned off.
        /// </summary>
        public void Dismiss()
        {
            EndFloat();
            removeChild(closeButton);
            if (darkenLayer.Parent != null)
                darkenLayer.Parent.removeChild(darkenLayer);
            MoveTo(x, dismissY, HideCard, 0.2f);
            SoundPlayer.Instance.PlaySound(64, 0.5f);
        }

        /// <summary>
        /// Completion handler for the reveal glow from ShowCard; only this handler counts the glow
        /// as the flash part of the flip.
        /// </summary>
        private void realFlashFinished() {
            removeChild(reveal);
            FlipTransitionComplete("flash");
        }

        /// <summary>
        /// Plays the glow as a standalone effect; its finish only removes it and does not affect
        /// the flip state.
        /// </summary>
        public void Flash(float time, Color color) {
            reveal.Init(time, FullWidth, FullHeight, color, 30, 33);
            reveal.OnFinish = FlashFinished;
            addChild(reveal);
            reveal.X = -FullWidth / 2;
            reveal.Y = -FullHeight / 2;
            reveal.Go();
        }

        private void FlashFinished() {
            removeChild(reveal);
        }

        /// <summary>
        /// Runs only while CanShow is true and clears it, so one CanShow grant gives one reveal.
        /// Cards above Common rarity play a glow in their rarity color, which reports the flash
        /// part when it ends; Common cards report the flash part at once. The flip starts in both
        /// cases.
        /// </summary>
        public void ShowCard() {
            if (!CanShow) {
                return;
            }
            CanShow = false;
            if (lootDef.CardRarity > Rarity.Common) {
                reveal.Init(0.7f * testFlipSpeedMult, FullWidth, FullHeight, ChestCardBG.GetRarityColor(lootDef.CardRarity), 30, 33);
                reveal.OnFinish = realFlashFinished;
                addChild(reveal);
                reveal.X = -FullWidth / 2;
                reveal.Y = -FullHeight / 2;
                reveal.Go();
            }
            else {
                FlipTransitionComplete("flash");
                SoundPlayer.Instance.PlaySound(63, 0.5f);
            }
            FlipToFront();
            switch (lootDef.CardRarity) {
                case Rarity.Uncommon:
                    SoundPlayer.Instance.PlaySound(58, 0.5f);
                    break;
                case Rarity.Rare:
                    SoundPlayer.Instance.PlaySound(56, 0.5f);
                    break;
                case Rarity.Epic:
                    SoundPlayer.Instance.PlaySound(57, 0.5f);
                    break;
                default:
                    SoundPlayer.Instance.PlaySound(63, 0.5f);
                    break;
            }
        }

        /// <summary>
        /// Notifies OnDismiss before detaching the card, the darken layer and the sheen.
        /// </summary>
        public void HideCard() {
            if (OnDismiss != null) {
                OnDismiss(this);
            }
            if (Parent != null) {
                Parent.removeChild(this);
            }
            if (darkenLayer.Parent != null)
                darkenLayer.Parent.removeChild(darkenLayer);
            StopGoldCardSheen();
        }

        /// <summary>
        /// Masks the face and hero holders on MASK_LAYER with a white box 5 pixels larger on each
        /// side than the scaled background, placed just under the face holder. It then sweeps the
        /// box up by its own height over 0.8 s. The waiter calls DisenchantAnimationFinished when
        /// the tween ends.
        /// </summary>
        public void StartDisenchantAnimation() {
            backgroundHolder.Masked = true;
            backgroundHolder.MaskLayer = MASK_LAYER;
            heroHolder.Masked = true;
            heroHolder.MaskLayer = MASK_LAYER;
            addChildAt(disenchantMask, getChildIndex(backgroundHolder));
            Rect backgroundRect = Utils.ScaleRect(background.getBounds(false), ChestCard.CardScale, ChestCard.CardScale);
            disenchantMask.X = backgroundHolder.X - 5 + backgroundRect.xMin;
            disenchantMask.Y = backgroundHolder.Y - 5 + backgroundRect.yMin;
            disenchantMask.GetSprite().SetAsBox((int)backgroundRect.width + 10, (int)backgroundRect.height + 10, Color.white, Color.white);
            disenchantMask.GetSprite().SetAsMask(MASK_LAYER);

            deWaiter.Init(DisenchantAnimationFinished);
            if (disenchantTween.Active) {
                disenchantTween.Stop();
            }
            disenchantTween.Init((float y) => {
                disenchantMask.Y = y;
            }, SimpleTween.EaseLinear, disenchantMask.Y, disenchantMask.Y - disenchantMask.Height, 0.8f);
            // The wait is registered before OnFinish is set and before Go, so the tween's end is
            // counted.
            deWaiter.Wait();
            disenchantTween.OnFinish = delegate {
                deWaiter.WaitDone();
            };
            deWaiter.Go();
        }

        /// <summary>
        /// Clears waiting and marks the action taken before Dismiss, so the card is in its final
        /// state when OnDisenchantFinished has run.
        /// </summary>
        private void DisenchantAnimationFinished() {
            if (OnDisenchantFinished != null) {
                OnDisenchantFinished();
            }
            StopGoldCardSheen();
            waiting = false;
            actionTaken = true;
            Dismiss();
        }

        /// <summary>
        /// Places the hero holder so two thirds of its width extend past the card's right edge, a
        /// third of the way down the card.
        /// </summary>
        public void ShowEquippedHero() {
            heroHolder.Init(lootDef.CardHeroID);
            addChild(heroHolder);
            heroHolder.X = backgroundHolder.X + CardWidth - heroHolder.Width / 3;
            heroHolder.Y = backgroundHolder.Y + CardHeight * 0.33f;
        }

        /// <summary>
        /// Fades the hero holder in over 0.2 s; the end of the fade marks the action taken. At the
        /// same time, its scale bounces to 1.2 and back to 1 in two 0.1 s steps through
        /// BounceEquipTextMax.
        /// </summary>
        public void ShowEquippedText() {
            if (!waitingOnEquipText) {
                SimpleTween textFade = new SimpleTween((float alpha) => {
                    heroHolder.Alpha = alpha;
                }, SimpleTween.QuadEaseIn, 0, 1, 0.2f);
                textFade.OnFinish = EquippedTextShown;

                waitingOnEquipText = true;

                equipScaleXTween.Init((float scaleX) => {
                    heroHolder.ScaleX = scaleX;
                }, SimpleTween.EaseLinear, heroHolder.ScaleX, 1.2f, 0.1f);
                equipScaleYTween.Init((float scaleY) => {
                    heroHolder.ScaleY = scaleY;
                }, SimpleTween.EaseLinear, heroHolder.ScaleY, 1.2f, 0.1f);
                equipScaleXTween.OnFinish = BounceEquipTextMax;
            }
        }

        private void BounceEquipTextMax() {
            equipScaleXTween.Init((float scaleX) => {
                heroHolder.ScaleX = scaleX;
            }, SimpleTween.EaseLinear, heroHolder.ScaleX, 1f, 0.1f);
            equipScaleYTween.Init((float scaleY) => {
                heroHolder.ScaleY = scaleY;
            }, SimpleTween.EaseLinear, heroHolder.ScaleY, 1f, 0.1f);
        }

        public void EquippedTextShown() {
            actionTaken = true;
            waitingOnEquipText = false;
        }

        /// <summary>
        /// Centers the stamp across the card at the icon's vertical middle, tilted 10 degrees.
        /// </summary>
        private void AddDuplocateStampChild() {
            backgroundHolder.addChild(duplicateStamp);
            duplicateStamp.X = CardWidth/2;
            duplicateStamp.Y = icon.Y + icon.MaxHeight / 2;
            duplicateStamp.Rotation = 10;
        }

        /// <summary>
        /// The instant path shows the stamp at 0.85 scale but leaves dupStampShown unchanged. The
        /// animated path waits 0.3 s, then bounces the stamp in BounceStamp.
        /// </summary>
        public void ShowDuplicateStamp(bool instant = false) {
            if (instant) {
                AddDuplocateStampChild();
                duplicateStamp.ScaleX = duplicateStamp.ScaleY = 0.85f;
                equippedText.SetText(CrusadersGameDataSet.Instance.GetTextDefineByKey("chest_card_animation_enchanted"), "Grobold12", "left", 1f);
            }
            else {
                SimpleTimer backgroundTimer = new SimpleTimer(0.3f, BounceStamp);
            }
        }

        /// <summary>
        /// Two 0.05 s scale steps from 0.85 to 1, with a sound at the second. Only the end of the
        /// second step sets dupStampShown, which then allows the disenchant click.
        /// </summary>
        public void BounceStamp() {
            AddDuplocateStampChild();
            stampTween.Init((float scale) => {
                duplicateStamp.ScaleX = duplicateStamp.ScaleY = scale;
            }, SimpleTween.QuadEaseIn, 0.85f, 1, 0.05f);
            stampTween.OnFinish = BounceStampTop;
        }

        public void BounceStampTop() {
            SoundPlayer.Instance.PlaySound(49, 0.5f);
            stampTween.Init((float scale) => {
                duplicateStamp.ScaleX = duplicateStamp.ScaleY = scale;
            }, SimpleTween.QuadEaseIn, 0.85f, 1, 0.05f);
            stampTween.OnFinish = BounceStampFinished;
        }

        public void BounceStampFinished() {
            dupStampShown = true;
        }

        /// <summary>
        /// Puts the box at index 0, behind every part of the card. It is 100 pixels larger than the
        /// screen and offset to center on the card's origin, which sits at screen center after
        /// CardBackClicked's move. At 1280x720, the box is 1380x820 placed at (-690, -410).
        /// </summary>
        public void AddDarkenLayer() {
            addChildAt(darkenLayer, 0);
            darkenLayer.GetSprite().SetAsBox(GameSettings.ScreenWidth + 100, GameSettings.ScreenHeight + 100, Color.black, Color.black);
            darkenLayer.X = -(GameSettings.ScreenWidth / 2 + 50);
            darkenLayer.Y = -(GameSettings.ScreenHeight / 2 + 50);
        }

        /// <summary>
        /// Records the position where the card rests once it has appeared, used as the home of the
        /// hover slide.
        /// </summary>
        protected override void ItemAppeared() {
            shiftStartY = Y;
            shiftStartX = X;
        }

        public override void EnableFlip() {
            flipAllowed = true;
            allowBringToFront = true;
        }

        public override void DisableFlip() {
            flipAllowed = false;
            allowBringToFront = false;
        }

        /// <summary>
        /// Copies the other card's on-screen position and scale by converting its position to
        /// global space and then into this card's parent space. The matrices are updated first so
        /// the conversion uses current transforms. Nothing happens if either card lacks a parent.
        /// </summary>
        public void MatchOtherCardScreenPosition(ChestCard other) {
            if (!HasParent || !other.HasParent) {
                return;
            }
            Parent.ForceUnityMatrixUpdate();
            other.Parent.ForceUnityMatrixUpdate();

            VectorD globalPosition = other.Parent.LocalToGlobal(new VectorD(other.X, other.Y));
            VectorD thisLocalPosition = Parent.GlobalToLocal(globalPosition);

            X = (float)thisLocalPosition.x;
            Y = (float)thisLocalPosition.y;
            ScaleX = other.ScaleX;
            ScaleY = other.ScaleY;
        }

        /// <summary>
        /// Any outside move turns hover off; MoveToInternal skips this so MoveCardBack can return
        /// the card while hover stays enabled.
        /// </summary>
        public override void MoveTo(float toX, float toY, SimpleTweenFinish callback = null, float time = 0.2f) {
            allowBringToFront = false;
            base.MoveTo(toX, toY, callback, time);
        }

        private void MoveToInternal(float toX, float toY, SimpleTweenFinish callback = null, float time = 0.2f) {
            base.MoveTo(toX, toY, callback, time);
        }
    }
}
