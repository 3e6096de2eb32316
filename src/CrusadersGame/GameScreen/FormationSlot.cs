/*
 * Manages one position in a hero formation: which hero stands there, how that hero is drawn and
 * animated, and how the player drags heroes between positions. Init places or clears a hero;
 * HeroAddedToSlot and HeroRemovedFromSlot connect or disconnect the hero's effects, formation
 * abilities and event handlers, and ClearHero undoes the per-hero display state. Mouse input flows
 * from MouseDown to MouseMove to MouseUp/StopDragging, which move a drag clip on the UI layer and
 * report progress through OnDragging and OnDragged. Formation-ability effects are shown as pooled
 * bubbles keyed by their source, and overlay graphics are reference counted per GraphicDef so that
 * several effects can share one overlay.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Core;
using Engine.Dialogs;
using CrusadersGame.GameScreen.VisualEffects;
using Engine.Utilities;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.FormationAbilities;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;

namespace CrusadersGame.GameScreen
{
    /// <summary>
    /// FormationSlot.cs
    /// 
    /// Base class for slots in a formation.
    /// 
    /// </summary>
    public class FormationSlot : Drawable, IEffectOwner, GameUtils.ISource<Hero>, FormationAbilities.FormationAbilityArrows.IArrowEndpoint, GameUtils.ICrusadersObject
    {
        /// <summary>
        /// Centre of the 64-pixel slot in local space; the hero graphic, circle, UI overlay and
        /// click box are all placed relative to this point.
        /// </summary>
        public static readonly float CenterOffsetX = 32.0f;
        public static readonly float CenterOffsetY = 32.0f;
        public static readonly int SlotSize = 64;
        /// <summary>
        /// Click box relative to the slot centre; with the centre offsets added it spans local x
        /// 0..64 and y -18..68, so it reaches above the circle to cover a standing hero.
        /// </summary>
        public static readonly Rect ClickAreaRect = new Rect(-32.0f, -50.0f, 64.0f, 86.0f);
        /// <summary>
        /// Side of the square around the slot centre in which a dragged hero counts as over this
        /// slot; Dropable checks 36 pixels either side of the centre.
        /// </summary>
        public static readonly float DragSlotAreaSize = 72.0f;

        public Action<FormationSlot> OnSlotHeroChange;
        public Action<FormationSlot, Vector2> OnDragging;
        public Action<FormationSlot, Vector2, bool> OnDragged;

        /// <summary>
        /// -1 means no slot definition has been applied yet; Init only calls hero.SlotUpdated once
        /// InitFormation has set a real ID.
        /// </summary>
        public int SlotID = -1;
        /// <summary>
        /// When false, Init places the hero without telling it about its new slot.
        /// </summary>
        public bool SetSlotIdOnInsert = true;

        protected Hero hero = null;

        /// <summary>
        /// locked = is this slot locked because is has or was used to start the dragging then the user let go
        /// </summary>
        bool locked = false;

        FormationSlotSorting sort = FormationSlotSorting.Default;

        ActiveHeroUIOverlay heroUIOverlay;

        protected EffectCollection effects;

        FormationBubbleStack bubbleStack;

        protected Formation parentFormation;
        protected bool isRealSlot;

        bool stickFormationCircleUntilDraggedInto = false;

        Drawable blockedGraphic;
        FormationSlotDef slotDef;
        bool needsSlotHeroChangedEvent = false;

        public Action<FormationSlot, AttackingMonsterChangeType> OnAttackingMonstersChanged;

        /// <summary>
        /// Last known alive state of the current hero, kept so HealthChanged can detect the
        /// transitions into and out of death rather than reacting to every health change.
        /// </summary>
        bool heroAlive = true;

        private Drawable heroGraphic = new Drawable();
        private Drawable formationDragBox = new Drawable();
        private Drawable formationCircle = new Drawable();

        protected bool isDragging = false;
        /// <summary>
        /// Screen position where the press began; MouseMove compares the pointer to this to decide
        /// when a press turns into a drag.
        /// </summary>
        protected int startMouseX, startMouseY;

        /// <summary>
        /// Offset from the slot origin to the point that attack particles aim at; it matches the
        /// slot centre.
        /// </summary>
        Vector2 attackOffset = new Vector2(32.0f, 32.0f);

        Drawable blockBenchIcon;

        /// <summary>
        /// Slot currently under the dragged hero, or null; MouseMove updates it on every move and
        /// StopDragging resets it.
        /// </summary>
        FormationSlot draggingOverSlot;

        /// <summary>
        /// One bubble per effect source, so several effects from the same ability share one bubble;
        /// entries stay even when GetBubble chose not to put the bubble in the stack.
        /// </summary>
        Dictionary<IEffectSourceWithBubble, FormationAbilityEffectBubble> bubblesBySource = new Dictionary<IEffectSourceWithBubble, FormationAbilityEffectBubble>();
        HashSet<FormationAbilityEffectHandler> formationAbilityEffects = new HashSet<FormationAbilityEffectHandler>();
        FormationAbilities.FormationAbilityArrows.FormationSlotArrowGenerator formationAbilityArrows = new FormationAbilities.FormationAbilityArrows.FormationSlotArrowGenerator();
        /// <summary>
        /// On mobile, hides arrows that were shown by a tap once its delay runs out.
        /// </summary>
        SimpleTimer hideToggledArrowsTimer = new SimpleTimer();
        Action heroRunCallback;

        List<FormationAbility> additionalFormationAbilities = new List<FormationAbility>();

        public Action OnAddEffectBubble;
        public Action OnRemoveEffectBubble;

        SimpleTimer startHopTimer = new SimpleTimer();
        SimpleTween hopTween = new SimpleTween();

        /// <summary>
        /// Monsters currently attacking this slot; a set, so a monster counts once however often
        /// AddAttacker is called for it.
        /// </summary>
        HashSet<Monster> attackingMonsters = new HashSet<Monster>();

        HashSet<ParryDamageHandler> parryEffects = new HashSet<ParryDamageHandler>();

        protected Drawable dragClip = new Drawable();

        /// <summary>
        /// On mobile, a press must be held for this timer before a drag starts without the pointer
        /// moving.
        /// </summary>
        SimpleTimer holdToDragTimer = new SimpleTimer();
        SimpleTween heroRunTween = new SimpleTween();

        /// <summary>
        /// Overlays keyed by GraphicDef with a use count, so the same graphic added by two sources
        /// is drawn once and removed only when both have released it.
        /// </summary>
        Dictionary<GraphicDef, SlotOverlayInfo> overlayGraphics = new Dictionary<GraphicDef, SlotOverlayInfo>();

        /// <summary>
        /// Shared by every slot; bubbles go back here when a hero leaves or a bubble loses its last
        /// effect, and are re-initialised in GetBubble before reuse.
        /// </summary>
        static ObjectPool<FormationAbilityEffectBubble> bubblePool = new ObjectPool<FormationAbilityEffectBubble>();

        public FormationSlot(Formation parentFormation, bool isRealSlot = true)
        {
            this.parentFormation = parentFormation;
            this.isRealSlot = isRealSlot;

            // Construct Subsprites
            heroUIOverlay = new ActiveHeroUIOverlay(parentFormation.ActiveCampaign);

            // Construct effects related objects
            effects = new EffectCollection(parentFormation.ActiveCampaign, this, parentFormation.ActiveCampaign.Effects);
            // Effects with a permanent graphic flag show and hide their overlay as they enter and
            // leave this slot's collection.
            effects.EffectAdded += CheckAddPermanentEffectOverlay;
            effects.EffectRemoved += CheckRemovePermanentEffectOverlay;
            // The rect is a copy, so the offset shifts only this local value and leaves the shared
            // ClickAreaRect unchanged.
            var mouseClickRect = ClickAreaRect;
            mouseClickRect.x += CenterOffsetX;
            mouseClickRect.y += CenterOffsetY;
            AdditionalMouseRect = mouseClickRect;

            formationDragBox.Events.MouseClick += MouseClicked;
            formationDragBox.Events.MouseDown += MouseDown;

            // The box is fully transparent; it exists only to catch clicks and presses over the
            // hero.
            formationDragBox.GetSprite().SetAsBox((int)ClickAreaRect.width, (int)ClickAreaRect.height, new Color(0, 0, 0, 0), new Color(0, 0, 0, 0));
            formationDragBox.Alpha = 0;

            formationDragBox.X = CenterOffsetX + ClickAreaRect.xMin;
            formationDragBox.Y = CenterOffsetY + ClickAreaRect.yMin;

            formationCircle.Tint = Color.white;
            formationCircle.X = CenterOffsetX;
            formationCircle.Y = CenterOffsetY;
            // Circle radius is half the slot size (32), centred on the slot, drawn with a 3-pixel
            // line and 30 segments; it starts invisible and ShowFormationCircle fades it in.
            CrusadersGame.GameUtils.CircleDrawer.DrawCircle(formationCircle, SlotSize / 2.0f, 3.0f, 30);
            formationCircle.Alpha = 0.0f;
            addChild(formationCircle);

            // add UI overlay
            addChild(heroUIOverlay);
            heroUIOverlay.X = CenterOffsetX;
            heroUIOverlay.Y = CenterOffsetY;

            // Mobile drags a 1.7x enlarged copy of the hero under the finger and has no hover,
            // while other platforms show ability arrows on roll-over.
            if (UISettings.MobileFormation)
            {
                dragClip.ScaleX = 1.7f;
                dragClip.ScaleY = 1.7f;
            }
            else
            {
                Events.AddMouseRollOver(MouseEnter);
                Events.AddMouseRollOut(MouseExit);
            }

            heroGraphic.MouseEnabled = false;
            heroGraphic.MouseChildren = false;

            formationAbilityArrows.Init(this, true);

            // Pause and resume of the game and of the scrolling background stop and restore the
            // hop, attack or idle animation.
            parentFormation.GameController.OnPause += GamePaused;
            parentFormation.GameController.OnResume += GameResumed;
            parentFormation.GameController.Area.ScrollingBackground.OnResume += BackgroundResumed;

            if (UISettings.MobileFormation)
            {
                bubbleStack = new FormationBubbleStackMobile();
            }
            else
            {
                bubbleStack = new FormationBubbleStackWeb();
            }
            addChild(bubbleStack);

            // Places the hero graphic at the slot centre with no extra offset.
            SetHeroGraphicPos(0.0f, 0.0f);
        }

        public Hero GetHero()
        {
            return hero;
        }

        public bool HasHero
        {
            get { return hero != null; }
        }

        public HeroDef HeroDef
        {
            get { return hero != null? hero.Def : null; }
        }

        Hero GameUtils.ISource<Hero>.GetAs()
        {
            return hero;
        }

        public bool Locked
        {
            get { return locked; }
            set { this.locked = value; }
        }

        public FormationSlotSorting Sort
        {
            get { return this.sort; }
            set
            {
                if (this.sort != value)
                {
                    this.sort = value;
                }
            }
        }

        /// <summary>
        /// X offset position for attack particle
        /// </summary>
        public int AttackX
        {
            get { return (int)(X + attackOffset.x); }
        }

        public int AttackY
        {
            get { return (int)(Y + attackOffset.y); }
        }

        public EffectCollection Effects
        {
            get { return effects; }
        }

        public EffectCollection GetEffectCollectionLeaf()
        {
            return (this as GameUtils.ICrusadersObject).IfThisOr((Hero hero) => { return hero.Effects; }, effects);
        }

        public Formation ParentFormation
        {
            get { return parentFormation; }
        }

        public bool IsRealSlot
        {
            get { return isRealSlot; }
        }

        public FormationAbilities.FormationAbilityArrows.FormationSlotArrowGenerator FormationAbilityArrows
        {
            get { return formationAbilityArrows; }
        }

        /// <summary>
        /// Paused games ignore clicks. On mobile a tap toggles this slot's ability arrows: tapping
        /// while they are shown clears them, otherwise they are shown if the hero has active
        /// abilities and no drag is running, then faded by HideToggledArrows after the timer's
        /// 3-unit delay.
        /// </summary>
        private void MouseClicked(Drawable e)
        {
            if (parentFormation.GameController.Paused)
            {
                return;
            }

            if (HasHero)
            {
                if (!hero.IsEscort)
                {
                    parentFormation.ActiveCampaign.EventDispatcher.FireFormationHeroClicked(hero);
                }

                if (UISettings.MobileFormation)
                {
                    // The formation shows one arrow generator at a time, so comparing it with this
                    // slot's generator tells whether the arrows on screen belong to this slot.
                    if (parentFormation.ArrowGenerator == formationAbilityArrows)
                    {
                        hideToggledArrowsTimer.Stop();
                        parentFormation.ClearFormationArrows(formationAbilityArrows);
                    }
                    else if (!parentFormation.IsDragging)
                    {
                        if (hero.ActiveFormationAbilities.Count() > 0)
                        {
                            parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
                            hideToggledArrowsTimer.Stop();
                            hideToggledArrowsTimer.Start(3, HideToggledArrows);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fades rather than clears, and only if another slot has not taken over the arrow display
        /// in the meantime.
        /// </summary>
        private void HideToggledArrows()
        {
            hideToggledArrowsTimer.Stop();
            if (parentFormation.ArrowGenerator == formationAbilityArrows)
            {
                parentFormation.FadeFormationArrows();
            }
        }

        public void ForceShowFormationCircle()
        {
            formationCircle.Alpha = 0.7f;
        }

        /// <summary>
        /// A request with stickUntilDraggedInto keeps the circle from being hidden by later hide
        /// calls; the flag is cleared only when Init places a hero in this slot. Even when shown is
        /// requested, the circle stays invisible if the formation does not allow a drag to end
        /// here.
        /// </summary>
        public void ShowFormationCircle(bool show, bool stickUntilDraggedInto = false)
        {
            if (!show && stickFormationCircleUntilDraggedInto)
            {
                return;
            }

            if (stickUntilDraggedInto)
            {
                stickFormationCircleUntilDraggedInto = true;
            }

            bool shouldShow = show && parentFormation.IsEndDragAllowed(this);

            formationCircle.Alpha = shouldShow ? 0.7f : 0.0f;
        }

        /// <summary>
        /// The blocked graphic is created on first use and inserted directly above the circle, so
        /// it draws over the circle but under the hero; later calls only toggle its visibility.
        /// </summary>
        public void ShowBlockedGraphic(bool show)
        {
            if (show && blockedGraphic == null)
            {
                blockedGraphic = new Drawable("InvalidSlotGraphic");
                blockedGraphic.X = formationCircle.X;
                blockedGraphic.Y = formationCircle.Y;
                addChildAt(blockedGraphic, getChildIndex(formationCircle) + 1);
            }

            if (blockedGraphic != null)
            {
                blockedGraphic.Visible = show;
            }
        }

        /// <summary>
        /// Invincible escorts and dead heroes cannot be targeted even though they occupy the slot.
        /// </summary>
        public bool ContainsTargetableHero
        {
            get
            {
                return HasHero && hero.Alive && hero.Type != Hero.HeroType.InvincibleEscort;
            }
        }

        public FormationSlotDef SlotDef
        {
            get
            {
                return slotDef;
            }
        }

        public int Column
        {
            get
            {
                return slotDef.Column;
            }
        }

        public bool Open
        {
            get { return this.hero == null; }
        }

        /// <summary>
        /// Applies the slot definition and rebuilds the slot's extra formation abilities from the
        /// current campaign rules; any ability from a previous definition is dropped, so this
        /// should run before a hero is added, since HeroAddedToSlot attaches whatever is in the
        /// list.
        /// </summary>
        public void InitFormation(FormationSlotDef slotDef)
        {
            this.slotDef = slotDef;
            SlotID = slotDef.SlotID;

            SetHeroGraphicPos(0.0f, 0.0f);

            additionalFormationAbilities.Clear();

            GameChanges.GameRules rules = parentFormation.GameController.ActiveCampaignData.CurrentRules;
            if (rules.AddedSlotFormationAbilities != null && rules.AddedSlotFormationAbilities.SlotIDs.Contains(SlotID))
            {
                FormationAbilityDef def = CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(rules.AddedSlotFormationAbilities.FormationAbilityID);
                FormationAbility ability = new FormationAbility(parentFormation, parentFormation.GameController.ActiveCampaignData, def);
                additionalFormationAbilities.Add(ability);
            }
        }

        /// <summary>
        /// Only real slots link a hero in. The hero's effect collection is parented to the slot's,
        /// slot-granted abilities are handed to the hero, and existing formation-ability effects,
        /// hero bubbles and overlays are replayed before subscribing to future changes, so the
        /// display matches state that existed before the hero arrived. ClearHero and
        /// HeroRemovedFromSlot undo each subscription made here.
        /// </summary>
        public void HeroAddedToSlot(Hero hero)
        {
            if (isRealSlot)
            {
                hero.Effects.Parent = this.Effects;

                foreach (FormationAbility ability in additionalFormationAbilities)
                {
                    ability.Owner = hero;
                    hero.AddFormationAbility(ability, parentFormation, true);
                }

                hero.HealthChanged += this.HealthChanged;

                hero.ApplyFormationAbilities(parentFormation);

                foreach (FormationAbilityEffectHandler effect in formationAbilityEffects)
                {
                    TryAddEffectToBubble(effect);
                    CheckAddFakeHeroTargetEffect(hero, effect);
                }

                foreach (IEffectSourceWithBubble source in hero.HeroEffectBubbles)
                {
                    AddEffectBubble(source);
                }
                hero.HeroBubbleEffectAdded += AddEffectBubble;
                hero.HeroBubbleEffectRemoved += RemoveEffectBubble;

                foreach (Hero.OverlayGraphic overlay in hero.OverlayGraphics)
                {
                    AddHeroOverlayGraphic(overlay);
                }
                hero.OnAddEffectOverlay += AddHeroOverlayGraphic;
                hero.OnRemoveEffectOverlay += RemoveHeroOverlayGraphic;

                hero.OnHeroGraphicChanged += SetHeroGraphic;

                parentFormation.ActiveCampaign.DisplayValuesUpdated(true);
            }
        }

        /// <summary>
        /// Resets per-hero display state: ends any drag without completing it, returns every bubble
        /// to the shared pool, unsubscribes the hero's bubble and overlay events and removes the
        /// hero's overlays. It does not touch formation abilities or effect parenting;
        /// HeroRemovedFromSlot does that before calling it.
        /// </summary>
        private void ClearHero()
        {
            formationCircle.Visible = true;
            heroAlive = false;

            hideToggledArrowsTimer.Stop();

            StopDragging(false);

            if (hero != null)
            {
                heroUIOverlay.Init(null, 0);
                hero.HealthChanged -= this.HealthChanged;

                bubbleStack.Clear();
                foreach (FormationAbilityEffectBubble bubble in bubblesBySource.Values)
                {
                    bubble.Clear();

                    bubblePool.ReturnObject(bubble);
                }
                bubblesBySource.Clear();
                if (OnRemoveEffectBubble != null)
                {
                    OnRemoveEffectBubble();
                }

                hero.HeroBubbleEffectAdded -= AddEffectBubble;
                hero.HeroBubbleEffectRemoved -= RemoveEffectBubble;

                hero.OnAddEffectOverlay -= AddHeroOverlayGraphic;
                hero.OnRemoveEffectOverlay -= RemoveHeroOverlayGraphic;
                foreach (Hero.OverlayGraphic overlay in hero.OverlayGraphics)
                {
                    RemoveHeroOverlayGraphic(overlay);
                }
            }

            hero = null;
        }

        /// <summary>
        /// The steps mirror HeroAddedToSlot. Fake target effects are removed while the hero is
        /// still linked, then its effects go back under the campaign collection and formation
        /// abilities are unapplied before ClearHero drops the slot's reference. With bench set the
        /// hero is also told it is being benched, even for slots that are not real.
        /// </summary>
        public void HeroRemovedFromSlot(Hero hero, bool bench)
        {
            Sort = FormationSlotSorting.Default;

            if (isRealSlot)
            {
                foreach (FormationAbility ability in additionalFormationAbilities)
                {
                    hero.RemoveFormationAbility(ability);
                    ability.Owner = null;
                }

                foreach (FormationAbilityEffectHandler effect in formationAbilityEffects)
                {
                    CheckRemoveFakeHeroTargetEffect(hero, effect);
                }

                hero.Effects.Parent = parentFormation.ActiveCampaign.Effects;

                hero.UnapplyFormationAbilities(parentFormation);

                ClearHero();

                parentFormation.ActiveCampaign.DisplayValuesUpdated(true);

                hero.OnHeroGraphicChanged -= SetHeroGraphic;
            }

            if (bench)
            {
                hero.HeroBeingBenched();
            }
        }

        /// <summary>
        /// Replaces the slot's hero, or empties the slot when hero is null. The previous hero is
        /// removed with bench set, so calling Init directly benches whoever was here. Listeners are
        /// notified through FireSlotHeroChanged at the end, after graphics, abilities and the UI
        /// overlay are in their new state.
        /// </summary>
        public void Init(Hero hero)
        {
            if (hero != null)
            {
                // Placing a hero ends a sticky circle started by ShowFormationCircle.
                stickFormationCircleUntilDraggedInto = false;
            }

            Sort = FormationSlotSorting.Default;

            RemoveHero(true);
            this.hero = hero;
            if (hero != null)
            {
                SetGraphic();

                if (SlotID != -1 && SetSlotIdOnInsert)
                {
                    Debug.Log("hero: " + hero.Def.Name + "set to slot " + SlotID + "from " + hero.SlotID);
                    hero.SlotUpdated(this);
                }

                heroAlive = hero.Alive;

                HeroAddedToSlot(hero);
                parentFormation.ActiveCampaign.EventDispatcher.FireHeroChanged(hero);

                // forcePlay is false, so a hero placed while dead is frozen on frame 0 of the idle
                // sequence.
                SetNormalGraphicState(false);
                SetHeroAlpha();
            }
            else
            {
                ClearGraphic();
            }

            parentFormation.ClearFormationArrows(formationAbilityArrows);

            heroUIOverlay.Init(hero, parentFormation.ActiveCampaign.Gold);

            FireSlotHeroChanged();
        }

        /// <summary>
        /// While the formation blocks events the notification is deferred: the handler is
        /// subscribed to the unblock event only once, guarded by needsSlotHeroChangedEvent, and
        /// when the formation unblocks this method runs again and fires. Repeated changes during a
        /// block therefore yield a single OnSlotHeroChange.
        /// </summary>
        private void FireSlotHeroChanged()
        {
            if (parentFormation.TempBlockFormationEvents)
            {
                if (!needsSlotHeroChangedEvent)
                {
                    parentFormation.OnUnblockFormationEvents += FireSlotHeroChanged;
                }

                needsSlotHeroChangedEvent = true;
            }
            else
            {
                needsSlotHeroChangedEvent = false;

                if (OnSlotHeroChange != null)
                {
                    OnSlotHeroChange(this);
                }
            }
        }

        /// <summary>
        /// Full reset of the slot, including effects, attackers, the run tween and every overlay
        /// regardless of its count.
        /// </summary>
        public void Clear()
        {
            ClearHero();
            ClearGraphic();
            formationAbilityEffects.Clear();
            effects.ClearEffects();
            attackingMonsters.Clear();

            if (heroRunTween != null)
            {
                heroRunTween.Stop();
            }

            // The keys are copied first because RemoveOverlayGraphic deletes from the dictionary,
            // and changing a Dictionary while enumerating it throws.
            List<GraphicDef> toRemove = overlayGraphics.Keys.ToList();
            foreach (GraphicDef def in toRemove)
            {
                RemoveOverlayGraphic(def, true);
            }

            Locked = false;
        }

        /// <summary>
        /// A drag may start only with a living, non-escort hero that is not under attack, in an
        /// unlocked slot, when no other drag is running and the formation permits it.
        /// </summary>
        public bool Dragable
        {
            get { return parentFormation.IsStartDragAllowed(this) && !parentFormation.IsDragging && !locked && hero != null && hero.Alive && !IsUnderAttack && !hero.IsEscort; }
        }

        /// <summary>
        /// Expects a hero to be set, since it reads hero.IsEscort. The hero graphic is inserted at
        /// the bubble stack's index, which places it just below the bubbles, and the click box is
        /// re-added last so it stays on top for input. Escorts get no formation circle.
        /// </summary>
        public void SetGraphic()
        {
            SetHeroGraphic();
            SetNormalGraphicState();

            SetHeroGraphicY(0);

            // Set drag to top
            dragClip.SetSequence(0, 0, false);
            dragClip.gotoAndStop(0);

            this.addChildAt(heroGraphic, getChildIndex(bubbleStack));
            addChild(formationDragBox);
            if (hero.IsEscort)
            {
                formationCircle.Visible = false;
            }
            else
            {
                formationCircle.Visible = true;
            }
            ShowHeroUIDisplays();
        }

        /// <summary>
        /// A graphic ID of -1 leaves the slot and drag clip without a sprite.
        /// </summary>
        private void SetHeroGraphic()
        {
            if (hero.HeroGraphic != -1)
            {
                heroGraphic.LoadFromGraphicID(hero.HeroGraphic);
                dragClip.LoadFromGraphicID(hero.HeroGraphic);
            }
            else
            {
                heroGraphic.ClearSprite();
                dragClip.ClearSprite();
            }
        }

        /// <summary>
        /// Keeps the current vertical offset; for example with heroGraphic.Y at 32 the y passed on
        /// is 0.
        /// </summary>
        private void SetHeroGraphicX(float x)
        {
            SetHeroGraphicPos(x, heroGraphic.Y - CenterOffsetY);
        }

        private void SetHeroGraphicY(float y)
        {
            SetHeroGraphicPos(heroGraphic.X - CenterOffsetX, y);
        }

        /// <summary>
        /// x and y are offsets from the slot centre; overlays are moved with the hero so they stay
        /// on it during hops and runs.
        /// </summary>
        private void SetHeroGraphicPos(float x, float y)
        {
            heroGraphic.X = x + CenterOffsetX;
            heroGraphic.Y = y + CenterOffsetY;

            foreach (SlotOverlayInfo info in overlayGraphics.Values)
            {
                info.Overlay.X = x + CenterOffsetX;
                info.Overlay.Y = y + CenterOffsetY;
            }
        }

        /// <summary>
        /// Does nothing if a hop is already running or pending. Otherwise the graphic is frozen on
        /// frame 0 of sequence 0 and the hop starts after a random delay between 0 and 0.6, which
        /// keeps different slots from hopping in step.
        /// </summary>
        public void StartHopAnimation()
        {
            if (hopTween.Active || startHopTimer.Active)
            {
                return;
            }

            StopHop();

            if (heroGraphic.GetSequence() != 0)
            {
                heroGraphic.SetSequence(0, 0, false);
            }
            heroGraphic.gotoAndStop(0);

            startHopTimer.Start((float)Utils.RandomDouble() * 0.6f, StartHop);
        }

        private void StartHop()
        {
            startHopTimer.Stop();

            // Runs HopTween over a value range of 0 to 25 with a duration of 1, looping until
            // StopHop.
            hopTween.Init(UpdateHop, HopTween, 0.0f, 25.0f, 1, false);
            hopTween.Loop = true;
        }

        /// <summary>
        /// Easing for the looping hop. The first quarter of the cycle is a sine arc to full height,
        /// the span up to 0.42 is a smaller bounce at 70% height, and the rest is a rest at the
        /// start value. With b = 0 and c = 25: t/d = 0.125 gives 25, t/d = 0.335 gives 0.5 of the
        /// bounce and so 17.5, and t/d = 0.6 gives 0.
        /// </summary>
        private static float HopTween(float t, float b, float c, float d)
        {
            float jumpPoint = 0.25f;
            float bouncePoint = 0.42f;
            t /= d;

            if (t < jumpPoint)
            {
                t /= jumpPoint;
                return (float)Math.Sin(t * Math.PI) * c + b;
            }
            else if (t < bouncePoint)
            {
                t = (t - jumpPoint) / (bouncePoint - jumpPoint);
                return (float)Math.Sin(t * Math.PI) * c * 0.7f + b;
            }
            else
            {
                t = (t - bouncePoint) / (1f - bouncePoint);
                return b;
            }
        }

        /// <summary>
        /// The value is height above the slot, so it is negated because screen y grows downwards.
        /// </summary>
        private void UpdateHop(float v)
        {
            SetHeroGraphicY(-v);
        }

        private void StopHop()
        {
            startHopTimer.Stop();
            hopTween.Stop();
            SetHeroGraphicY(0);
        }

        /// <summary>
        /// Set the graphic state back to normal
        /// </summary>
        /// <param name="forcePlay">whether we are dead or not, always play the normal animation</param>
        public void SetNormalGraphicState(bool forcePlay = false)
        {
            StopHop();

            if ((hero != null && !hero.Alive) && !forcePlay)
            {
                heroGraphic.SetSequence(0, 0, false);
                heroGraphic.gotoAndStop(0);
            }
            else if (heroGraphic.GetSequence() != 0)
            {
                heroGraphic.SetSequence(0, 0, false);
                if (parentFormation.GameController.Area.ScrollingBackground.Paused)
                {
                    heroGraphic.gotoAndStop(0);
                }
                else
                {
                    heroGraphic.gotoAndPlay(0);
                }
            }
            else
            {
                if (parentFormation.GameController.Area.ScrollingBackground.Paused)
                {
                    heroGraphic.gotoAndStop(0);
                }
                else
                {
                    heroGraphic.play();
                }
            }
        }

        /// <summary>
        /// Sequence 2 is the one AddAttacker checks for to avoid restarting it; any hop is stopped
        /// first so the graphic is back at y 0.
        /// </summary>
        public void SetAttackAnimation()
        {
            StopHop();
            heroGraphic.SetSequence(2, 0, false);
            heroGraphic.gotoAndPlay(0);
        }

        /// <summary>
        /// Only hops when no monster is attacking this slot, so slots already showing an attack are
        /// left alone.
        /// </summary>
        public void SetFormationUnderAttackAnimation()
        {
            if (attackingMonsters.Count == 0 && HasHero && hero.Alive)
            {
                StartHopAnimation();
            }
        }

        /// <summary>
        /// Resumes whatever was paused in GamePaused; if neither hop was in progress, picks the
        /// attack or idle animation from the current attacker count.
        /// </summary>
        private void RestoreAnimation()
        {
            if (hopTween.Active)
            {
                hopTween.Resume();
            }
            else if (startHopTimer.Active)
            {
                startHopTimer.Resume();
            }
            else
            {
                // Start oen of the animations or just go back to normal
                if (attackingMonsters.Count > 0)
                {
                    SetAttackAnimation();
                }
                else
                {
                    SetNormalGraphicState();
                }
            }
        }

        public int NumAttackers
        {
            get { return attackingMonsters.Count; }
        }

        public bool IsMonsterAttacking(Monster monster)
        {
            return attackingMonsters.Contains(monster);
        }

        /// <summary>
        /// Reads hero.Def, so it expects a hero in the slot. Heroes whose definition has an attack
        /// animation switch to sequence 2; others hop instead. Listeners are told only when the
        /// attacker is new.
        /// </summary>
        public void AddAttacker(Monster attacker)
        {
            if (!attackingMonsters.Contains(attacker))
            {
                attackingMonsters.Add(attacker);

                if (hero.Def.HasAttackAnimation)
                {
                    if (heroGraphic.GetSequence() != 2)
                    {
                        SetAttackAnimation();
                    }
                }
                else
                {
                    StartHopAnimation();
                }

                if (OnAttackingMonstersChanged != null)
                {
                    OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStartedAttacking);
                }
            }
        }

        /// <summary>
        /// When the last attacker leaves, the hero returns to its idle animation.
        /// </summary>
        public void RemoveAttacker(Monster attacker)
        {
            if (attackingMonsters.Contains(attacker))
            {
                attackingMonsters.Remove(attacker);
                if (attackingMonsters.Count == 0)
                {
                    SetNormalGraphicState();
                }

                if (OnAttackingMonstersChanged != null)
                {
                    OnAttackingMonstersChanged(this, AttackingMonsterChangeType.MonsterStoppedAttacking);
                }
            }
        }

        /// <summary>
        /// Compares the cached alive flag with the hero's current state: alive to dead calls
        /// Killed, dead to alive restores full opacity, and any other change only refreshes the
        /// health display.
        /// </summary>
        private void HealthChanged(Hero h, double amount)
        {
            bool wasAlive = heroAlive;
            heroAlive = h.Alive;

            heroUIOverlay.UpdateHealth();

            if (wasAlive && !heroAlive)
            {
                Killed();
            }
            if (!wasAlive && heroAlive)
            {
                SetHeroAlpha();
            }
        }

        private enum PopHealthType
        {
            Heal,
            Damage
        }

        /// <summary>
        /// Pops the amount in green for heals or red for damage, placed at the bottom of the hero
        /// graphic; the pop goes back to the formation's pool through ReturnPop when its animation
        /// ends.
        /// </summary>
        private void PopHealthText(double amount, PopHealthType type)
        {
            if (heroGraphic != null)
            {
                var pop = parentFormation.PopTextPool.GetNextObject();
                Color color = Color.green;
                if (type == PopHealthType.Damage)
                {
                    color = Color.red;
                }
                pop.PlayText(Utils.FormatBigNumber(amount), color, (int)heroGraphic.X, (int)(heroGraphic.Y + heroGraphic.Height), () => { ReturnPop(pop); }, this, 0.0f);
            }
        }

        /// <summary>
        /// Return a PopText after initing, used for action done callback
        /// </summary>
        private void ReturnPop(PopText pop)
        {
            if (parentFormation != null)
            {
                parentFormation.PopTextPool.ReturnObject(pop);
            }
        }

        public bool IsUnderAttack
        {
            get
            {
                return attackingMonsters.Count > 0;
            }
        }

        /// <summary>
        /// Expects a hero in the slot. Dead heroes are not healed and get 0; otherwise the amount
        /// the hero reports as actually healed is shown and returned.
        /// </summary>
        public double HealHero(double amount, IEffectSource source)
        {
            if (hero.Alive)
            {
                double actualHeal = hero.HealHealthFromSource(amount, source);
                PopHealthText(actualHeal, PopHealthType.Heal);

                return actualHeal;
            }

            return 0;
        }

        public void AddParry(ParryDamageHandler parry)
        {
            parryEffects.Add(parry);
        }

        public void RemoveParry(ParryDamageHandler parry)
        {
            if (parryEffects.Contains(parry))
            {
                parryEffects.Remove(parry);
            }
        }

        /// <summary>
        /// True when at least one registered parry is currently active.
        /// </summary>
        public bool DamageIsParried()
        {
            return parryEffects.Any((parry) => { return parry.ParryActive; });
        }

        /// <summary>
        /// Lowers health by its full current value, leaving it at zero.
        /// </summary>
        public void KillHero()
        {
            if (hero != null && hero.Alive)
            {
                hero.ChangeHealthBy(-hero.Health, true);
            }
        }

        /// <summary>
        /// Unlike HealHero this accepts an empty slot and returns 0, and the pop text is optional.
        /// </summary>
        public double DamageHero(double amount, bool popDamage)
        {
            if (hero != null && hero.Alive)
            {
                double actualDamaged = hero.TakeDamage(amount);
                if (popDamage)
                {
                    PopHealthText(actualDamaged, PopHealthType.Damage);
                }

                return actualDamaged;
            }

            return 0;
        }

        /// <summary>
        /// Cancels any drag of this hero without completing it, stops hops, freezes the idle pose
        /// and dims the hero.
        /// </summary>
        public void Killed()
        {
            StopDragging(false);

            // Kill animation called when killed, no dying go to normal so it doesn't look like they're waving goodbye
            SetNormalGraphicState();

            SetHeroAlpha();
        }

        public void RestoreHeroHealth()
        {
            hero.RestoreHealth();
            SetHeroAlpha();
        }

        /// <summary>
        /// An override changes only the hero graphic; the bubble stack always follows the alive
        /// state, 1.0 when alive and 0.3 when dead.
        /// </summary>
        public void SetHeroAlpha(float? overrideAlpha = null)
        {
            if (!HasHero)
            {
                return;
            }

            if (overrideAlpha != null)
            {
                heroGraphic.Alpha = (float)overrideAlpha;
            }
            else if (hero.Alive)
            {
                heroGraphic.Alpha = 1.0f;
            }
            else
            {
                heroGraphic.Alpha = 0.3f;
            }

            bubbleStack.Alpha = hero.Alive ? 1.0f : 0.3f;
        }

        /// <summary>
        /// The overlay is removed and re-added so that it sits directly above the hero graphic;
        /// during a transition it is left off.
        /// </summary>
        public void ShowHeroUIDisplays()
        {
            removeChild(heroUIOverlay);
            if (!parentFormation.GameController.Transistioning)
            {
                addChildAt(heroUIOverlay, getChildIndex(heroGraphic) + 1);
            }
        }

        public void ClearGraphic()
        {
            heroGraphic.SetGraphicDef(null);
            dragClip.SetGraphicDef(null);
        }

        private void DraggedOver()
        {
            ScaleFormationCircleBig();
        }

        /// <summary>
        /// Circle scaling on drag-over applies only to the mobile layout; other platforms keep the
        /// circle at normal size.
        /// </summary>
        public void ScaleFormationCircleBig()
        {
            if (UISettings.MobileFormation)
            {
                formationCircle.ScaleX = 1.4f;
                formationCircle.ScaleY = 1.4f;
            }
        }

        private void DraggedOff()
        {
            ScaleFormationCircleNormal();
        }

        public void ScaleFormationCircleNormal()
        {
            if (UISettings.MobileFormation)
            {
                formationCircle.ScaleX = 1.0f;
                formationCircle.ScaleY = 1.0f;
            }
        }

        public bool IsDragging
        {
            get { return isDragging; }
        }

        public Drawable DragClip
        {
            get { return dragClip; }
        }

        /// <summary>
        /// Starts the same press handling as a mouse press, so it still requires Dragable.
        /// </summary>
        public void StartDrag()
        {
            MouseDown(null);
        }

        protected void MouseEnter(Drawable e)
        {
            if (HasHero && !parentFormation.IsDragging && GetHero().ActiveFormationAbilities.Count() > 0)
            {
                parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
            }
        }

        protected void MouseExit(Drawable e)
        {
            if (HasHero && !parentFormation.IsDragging)
            {
                parentFormation.ClearFormationArrows(formationAbilityArrows);
            }
        }

        public void ShowFadeSlotArrow()
        {
            if (HasHero)
            {
                parentFormation.ShowFormationAbilityArrows(formationAbilityArrows);
                parentFormation.FadeFormationArrows();
            }
        }

        /// <summary>
        /// A press only records the start point and starts listening to global mouse movement and
        /// release; the drag itself begins in DragInitiated, either after the pointer moves far
        /// enough or, on mobile, after the press is held for 0.6.
        /// </summary>
        protected void MouseDown(Drawable e)
        {
            if (!isDragging)
            {
                if (Dragable)
                {
                    startMouseX = (int)MouseUpdater.MousePos.x;
                    startMouseY = (int)MouseUpdater.MousePos.y;

                    MouseUpdater.Instance.MouseMove += MouseMove;
                    MouseUpdater.Instance.MouseUp += MouseUp;

                    if (UISettings.MobileFormation)
                    {
                        parentFormation.StopFingerForDrag();
                        holdToDragTimer.Start(0.6f, DragInitiated);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the drag clip onto the UI layer so it draws over everything and has mouse input
        /// turned off so it does not block hit tests on slots beneath it.
        /// </summary>
        private void DragInitiated()
        {
            holdToDragTimer.Stop();

            Vector2 mouseLocation = MouseUpdater.MousePos;

            isDragging = true;
            dragClip.Alpha = 1.0f;
            dragClip.MouseEnabled = false;
            dragClip.MouseChildren = false;

            DialogManager.Instance.GetUILayer().addChild(dragClip);
            SetDragClipPosition(mouseLocation);
            dragClip.MatchPosition();

            if (OnDragging != null)
            {
                OnDragging(this, mouseLocation);
            }
        }

        /// <summary>
        /// On mobile the clip is drawn 30 pixels below the touch point instead of directly under
        /// it.
        /// </summary>
        private void SetDragClipPosition(Vector2 mouseLocation)
        {
            if (UISettings.MobileFormation)
            {
                dragClip.X = mouseLocation.x;
                dragClip.Y = mouseLocation.y + 30;
            }
            else
            {
                dragClip.X = mouseLocation.x;
                dragClip.Y = mouseLocation.y;
            }
        }

        /// <summary>
        /// Before a drag starts, the pointer must move more than 15 pixels from the press point;
        /// for example a press at (100,100) moved to (110,112) is about 15.6 away and starts the
        /// drag.
        /// </summary>
        protected void MouseMove(Vector2 mousePos)
        {
            Vector2 mouseLocationNow = MouseUpdater.MousePos;
            var mouseDown = new Vector2(startMouseX, startMouseY);

            if (!isDragging)
            {
                if ((mouseLocationNow - mouseDown).magnitude > 15)
                {
                    DragInitiated();
                }
            }

            if (isDragging)
            {
                SetDragClipPosition(mouseLocationNow);
                FormationSlot overSlot = draggingOverSlot;
                draggingOverSlot = null;
                // The first slot in formation order that contains the pointer and accepts the drop
                // becomes the target; later matches are ignored.
                foreach (FormationSlot slot in ParentFormation.Slots)
                {
                    if (slot.Dropable((int)MouseUpdater.MousePos.x, (int)MouseUpdater.MousePos.y, GetHero()) && parentFormation.IsEndDragAllowed(slot))
                    {
                        draggingOverSlot = slot;
                        break;
                    }
                }

                {
                    // Over the bottom bar the drag shows a blocked icon unless the slot is empty,
                    // the hero is already benched, or the formation's tag check passes; anywhere
                    // else nothing is blocked.
                    bool blockBench = true;
                    if (MouseUpdater.MousePos.y > GameSettings.ScreenHeight - UISettings.BottomBarHeight)
                    {
                        if (!HasHero || hero.Benched || parentFormation.CheckMatchingTags(this, null))
                        {
                            blockBench = false;
                        }
                    }
                    else
                    {
                        blockBench = false;
                    }

                    if (!blockBench)
                    {
                        if (blockBenchIcon != null && blockBenchIcon.HasParent)
                        {
                            blockBenchIcon.RemoveFromParent();
                        }
                    }
                    else
                    {
                        if (blockBenchIcon == null)
                        {
                            blockBenchIcon = new Drawable("InvalidSlotGraphic");
                        }

                        if (!blockBenchIcon.HasParent)
                        {
                            dragClip.addChild(blockBenchIcon);
                        }
                    }

                    // Only a change of target slot triggers the scale-up and scale-down, so the
                    // circle is not reset on every move.
                    if (UISettings.MobileFormation)
                    {
                        if (draggingOverSlot != overSlot)
                        {
                            if (overSlot != null)
                            {
                                overSlot.DraggedOff();
                            }
                            if(draggingOverSlot != null)
                            {
                                draggingOverSlot.DraggedOver();
                            }
                        }
                    }
                }
            }
        }

        protected void MouseUp(Vector2 mousePos)
        {
            StopDragging(true);
            if (!isDragging)
            {
                parentFormation.StartFingerAfterFailedDrag();
            }
        }

        /// <summary>
        /// Also used to cancel: ClearHero and Killed pass false so listeners can tell an abandoned
        /// drag from a drop. Removing handlers that were never added has no effect on a delegate,
        /// so this is harmless when no drag was in progress. OnDragged fires only if the drag had
        /// actually started.
        /// </summary>
        private void StopDragging(bool completeDrag)
        {
            Vector2 mouseLocationUp = MouseUpdater.MousePos;
            // unregister handlers
            MouseUpdater.Instance.MouseUp -= MouseUp;
            MouseUpdater.Instance.MouseMove -= MouseMove;

            if (blockBenchIcon != null)
            {
                blockBenchIcon.RemoveFromParent();
            }

            holdToDragTimer.Stop();

            if (isDragging)
            {
                isDragging = false;

                if (OnDragged != null)
                {
                    OnDragged(this, mouseLocationUp, completeDrag);
                }

                DialogManager.Instance.GetUILayer().removeChild(dragClip);
            }

            if (draggingOverSlot != null)
            {
                draggingOverSlot.DraggedOff();
            }
            draggingOverSlot = null;

            parentFormation.UpdateSlotTintCutout(this);
        }

        /// <summary>
        /// A locked slot never accepts a drop; the coordinates (-1,-1) accept any unlocked slot
        /// without a position test. Otherwise the point must lie strictly inside the 72-pixel
        /// square around the slot centre, for a slot at global (0,0) that is x and y between -4 and
        /// 68. The hero argument is not used.
        /// </summary>
        public bool Dropable(int x, int y, Hero hero = null)
        {
            if (locked)
            {
                return false;
            }
            if (x == -1 && y == -1)
            {
                return true;
            }

            VectorD pointGlobal = LocalToGlobal(new VectorD(0, 0));
            if (x > pointGlobal.x + CenterOffsetX - DragSlotAreaSize / 2.0f && x < pointGlobal.x + CenterOffsetX + DragSlotAreaSize / 2.0f
                && y > pointGlobal.y + CenterOffsetY - DragSlotAreaSize / 2.0f && y < pointGlobal.y + CenterOffsetY + DragSlotAreaSize / 2.0f)
            {
                return true;
            }

            return false;
        }

        public void RemoveHero(bool bench)
        {
            // try to remove a hero if it's here
            if (hero != null)
            {
                HeroRemovedFromSlot(hero, bench);
            }
        }

        /// <summary>
        /// Both slots are emptied without benching first, so that the Init calls below find empty
        /// slots and their own RemoveHero(true) does not bench either hero. Swapping a slot with
        /// itself does nothing and returns false.
        /// </summary>
        public bool SwapIn(FormationSlot formationSlot)
        {
            if (formationSlot == this)
            {
                return false;
            }

            Hero heroIn = formationSlot.hero;
            Hero heroHere = hero;
            RemoveHero(false);
            formationSlot.RemoveHero(false);

            formationSlot.Init(heroHere);
            Init(heroIn);
            parentFormation.ActiveCampaign.DisplayValuesUpdated(true);

            return true;
        }

        public enum TransitionDirection
        {
            OnFromLeft, OnFromRight, OffToLeft, OffToRight
        }
        /// <summary>
        /// offVelocity is used as a position: heroes enter from or leave to 600 pixels left of the
        /// slot, and on the right they use the screen width plus 32. Entering from the right and
        /// leaving to the left mirror the graphic so the hero faces its direction of travel. The UI
        /// overlay is removed for the run; ShowHeroUIDisplays puts it back.
        /// </summary>
        public void RunHero(TransitionDirection dir, Action callback)
        {
            int startX = 0, endX = 0;

            const int offVelocity = 600;
            int right = GameSettings.ScreenWidth + (int)CenterOffsetX;
            if (HasHero)
            {
                SetNormalGraphicState(true);
            }
            switch (dir)
            {
                case TransitionDirection.OnFromLeft: startX = -offVelocity; endX = 0; break;
                case TransitionDirection.OnFromRight: startX = right; endX = 0; heroGraphic.ScaleX = -1.0f; break;
                case TransitionDirection.OffToLeft: startX = 0; endX = -offVelocity; heroGraphic.ScaleX = -1.0f; break;
                case TransitionDirection.OffToRight: startX = 0; endX = right; break;
            }

            heroRunCallback = callback;
            // Runs over 2.0 with a quadratic ease-out, moving the hero graphic horizontally
            // through UpdateHeroRun.
            heroRunTween.Init(UpdateHeroRun, SimpleTween.QuadEaseOut, startX, endX, 2.0f, true);
            heroRunTween.OnFinish = HeroRunFinished;
            removeChild(heroUIOverlay);
        }

        /// <summary>
        /// Undoes any mirroring from RunHero before handing control back to the caller.
        /// </summary>
        public void HeroRunFinished()
        {
            heroGraphic.ScaleX = 1.0f;
            if (heroRunCallback != null)
            {
                heroRunCallback();
            }
        }
        public void UpdateHeroRun(float x)
        {
            SetHeroGraphicX(x);
        }

        public void StartingAreaTransition()
        {
            bubbleStack.Visible = false;
        }

        public void AreaTransitionDone()
        {
            bubbleStack.Visible = true;
        }

        public void UpdateDPSText()
        {
            heroUIOverlay.UpdateDPS();
        }

        public void UpdateHeroUpgradeGlow(double gold)
        {
            heroUIOverlay.UpdateHeroUpgradeGlow(gold);
        }

        public void DoLevelUpFlare()
        {
            heroUIOverlay.DoLevelUpFlare();
        }

        /// <summary>
        /// Exactly one of the hop tween, the pending hop delay or the sprite animation is paused;
        /// RestoreAnimation checks the same three in the same order.
        /// </summary>
        private void GamePaused()
        {
            if (hopTween.Active)
            {
                hopTween.Pause();
            }
            else if (startHopTimer.Active)
            {
                startHopTimer.Pause();
            }
            else
            {
                heroGraphic.stop();
            }
        }

        private void GameResumed()
        {
            RestoreAnimation();
        }

        private void BackgroundResumed()
        {
            RestoreAnimation();
        }

        /// <summary>
        /// Only overlays flagged for the hero are drawn on the slot; others return null.
        /// </summary>
        public Drawable AddHeroOverlayGraphic(Hero.OverlayGraphic overlay)
        {
            if ((overlay.ShowFlags & Hero.OverlayShowFlags.Hero) > 0)
            {
                return AddOverlayGraphicInternal(overlay.Def, false, null);
            }

            return null;
        }

        public Drawable AddOverlayGraphic(GraphicDef def)
        {
            return AddOverlayGraphicInternal(def, false, null);
        }

        public Drawable AddOverlayGraphicRemoveAtEnd(GraphicDef def, Action<Drawable> doneCallback = null)
        {
            return AddOverlayGraphicInternal(def, true, doneCallback);
        }

        /// <summary>
        /// A new GraphicDef creates a drawable at the hero's position and starts it; a known one
        /// reuses the existing drawable. Either way the count rises by one. For a remove-at-end
        /// request the drawable is set to stop at its last frame and OverlayDone is subscribed, and
        /// the StopAtEnd check keeps that handler from being subscribed twice.
        /// </summary>
        private Drawable AddOverlayGraphicInternal(GraphicDef def, bool removeAtEnd, Action<Drawable> doneCallback)
        {
            Drawable overlayDrawable = null;
            SlotOverlayInfo overlayInfo;

            if (!overlayGraphics.ContainsKey(def))
            {
                overlayDrawable = new Drawable(def);
                overlayDrawable.X = heroGraphic.X;
                overlayDrawable.Y = heroGraphic.Y;
                overlayDrawable.MouseEnabled = false;
                overlayDrawable.MouseChildren = false;

                overlayDrawable.gotoAndPlay(0);

                addChild(overlayDrawable);

                overlayInfo = new SlotOverlayInfo() { Count = 0, Overlay = overlayDrawable };
                overlayGraphics[def] = overlayInfo;
            }
            else
            {
                overlayInfo = overlayGraphics[def];
                overlayDrawable = overlayInfo.Overlay;
            }

            overlayInfo.Count++;

            if (doneCallback != null)
            {
                overlayDrawable.AnimationCompleted += doneCallback;
            }

            if (removeAtEnd && !overlayDrawable.StopAtEnd)
            {
                overlayDrawable.StopAtEnd = true;
                overlayDrawable.AnimationCompleted += OverlayDone;
            }

            return overlayDrawable;
        }

        /// <summary>
        /// Releases one use of the finished overlay, so it stays visible if other users still hold
        /// it.
        /// </summary>
        private void OverlayDone(Drawable overlay)
        {
            RemoveOverlayGraphic(overlay.Graphic);
        }

        public Drawable RemoveHeroOverlayGraphic(Hero.OverlayGraphic overlay)
        {
            if ((overlay.ShowFlags & Hero.OverlayShowFlags.Hero) > 0)
            {
                return RemoveOverlayGraphic(overlay.Def);
            }

            return null;
        }

        /// <summary>
        /// Each call releases one use, or all uses when forceRemoveAll is set; the drawable is
        /// stopped and removed when the count reaches zero. For example after two adds one remove
        /// leaves it shown and a second removes it. The drawable is returned even when it stays on
        /// screen.
        /// </summary>
        public Drawable RemoveOverlayGraphic(GraphicDef def, bool forceRemoveAll = false)
        {
            if (overlayGraphics.ContainsKey(def))
            {
                SlotOverlayInfo overlayInfo = overlayGraphics[def];
                Drawable overlay = overlayInfo.Overlay;

                if (forceRemoveAll)
                {
                    overlayInfo.Count = 0;
                }
                else
                {
                    overlayInfo.Count--;
                }

                if (overlayInfo.Count == 0)
                {
                    overlay.stop();
                    removeChild(overlay);
                    overlayGraphics.Remove(def);
                }

                return overlay;
            }

            return null;
        }

        /// <summary>
        /// Only effects whose data carries a graphic ID and a true always-show flag get an overlay;
        /// the removal below uses the same test, so each add is matched by one remove.
        /// </summary>
        protected void CheckAddPermanentEffectOverlay(EffectCollection collection, Effect effect)
        {
            if (effect.Data.ContainsKey("active_graphic_id") &&
                effect.Data.ContainsKey("always_show_effect_graphic") &&
                SafeRead.Bool(effect.Data, "always_show_effect_graphic"))
            {
                int graphicID = SafeRead.Int(effect.Data, "active_graphic_id");
                GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphicID);
                AddOverlayGraphic(def);
            }
        }

        protected void CheckRemovePermanentEffectOverlay(EffectCollection collection, Effect effect)
        {
            if (effect.Data.ContainsKey("active_graphic_id") &&
                effect.Data.ContainsKey("always_show_effect_graphic") &&
                SafeRead.Bool(effect.Data, "always_show_effect_graphic"))
            {
                int graphicID = SafeRead.Int(effect.Data, "active_graphic_id");
                GraphicDef def = GraphicFactory.Instance.GetGraphicDefByID(graphicID);
                RemoveOverlayGraphic(def);
            }
        }

        /// <summary>
        /// While dragging, arrows are drawn from the slot under the pointer, which is null when the
        /// pointer is not over a valid slot.
        /// </summary>
        public FormationSlot GetArrowsBaseSlot()
        {
            if (isDragging)
            {
                return draggingOverSlot;
            }

            return this;
        }

        /// <summary>
        /// Duplicates are ignored. The effect is shown in a bubble and, if the handler asks for it,
        /// also faked onto the current hero; HeroAddedToSlot repeats both steps for effects already
        /// stored when a hero arrives.
        /// </summary>
        public void AddFormationAbilityEffect(FormationAbilityEffectHandler effect)
        {
            if (!formationAbilityEffects.Contains(effect))
            {
                formationAbilityEffects.Add(effect);

                TryAddEffectToBubble(effect);

                if (HasHero)
                {
                    CheckAddFakeHeroTargetEffect(hero, effect);
                }
            }
        }

        /// <summary>
        /// Handlers flagged to appear as targeting the slot's hero add their slot effect to the
        /// hero's own bubble effects without really applying it there.
        /// </summary>
        private void CheckAddFakeHeroTargetEffect(Hero targetHero, FormationAbilityEffectHandler handler)
        {
            if (handler.EffectCreationData.ContainsKey("fake_as_targets_slot_hero") &&
                SafeRead.Bool(handler.EffectCreationData, "fake_as_targets_slot_hero"))
            {
                Effect effect = handler.GetEffectForSlot(this);
                if (effect != null)
                {
                    targetHero.FakeAddEffectWithBubble(effect);
                }
            }
        }

        private void CheckRemoveFakeHeroTargetEffect(Hero targetHero, FormationAbilityEffectHandler handler)
        {
            if (handler.EffectCreationData.ContainsKey("fake_as_targets_slot_hero") &&
                SafeRead.Bool(handler.EffectCreationData, "fake_as_targets_slot_hero"))
            {
                Effect effect = handler.GetEffectForSlot(this);
                if (effect != null)
                {
                    targetHero.FakeRemoveEffectWithBubble(effect);
                }
            }
        }

        /// <summary>
        /// Needs a hero, and abilities shown as upgrades get no bubble. An escort only shows
        /// bubbles for abilities it owns.
        /// </summary>
        private void TryAddEffectToBubble(FormationAbilityEffectHandler effect)
        {
            bool addBubble = HasHero && !effect.Parent.Def.ShowAsUpgrade;
            // Escort's don't bubble other Hero's effects
            if (HasHero && hero.IsEscort)
            {
                addBubble = effect.Parent.Owner == hero;
            }
            if (addBubble)
            {
                var bubble = GetBubble(effect.Parent, true);
                bubble.AddFormationAbilityEffect(effect);
                if (OnAddEffectBubble != null)
                {
                    OnAddEffectBubble();
                }
            }
        }

        /// <summary>
        /// Same rules as TryAddEffectToBubble but for effects the hero itself carries; marks the
        /// bubble so it is kept while the hero still has effects from this source.
        /// </summary>
        public void AddEffectBubble(IEffectSourceWithBubble source)
        {
            // Only if we have to
            bool addBubble = HasHero;
            FormationAbility ability = (source as GameUtils.ICrusadersObject).GetThisAs<FormationAbility>();
            if (ability != null && ability.Def.ShowAsUpgrade)
            {
                addBubble = false;
            }
            if (HasHero && hero.IsEscort)
            {
                addBubble = false;
                if (ability != null)
                {
                    addBubble = ability.Owner == hero;
                }
            }
            if (addBubble)
            {
                var bubble = GetBubble(source, true);
                bubble.HeroStillHasEffects = true;
                if (OnAddEffectBubble != null)
                {
                    OnAddEffectBubble();
                }
            }
        }

        public void RemoveEffectBubble(IEffectSourceWithBubble source)
        {
            FormationAbilityEffectBubble bubble = GetBubble(source, false);
            if (bubble != null)
            {
                bubble.HeroStillHasEffects = false;

                CheckBubbleHasEffects(bubble);
            }
        }

        /// <summary>
        /// New bubbles come from the shared pool and are always recorded by source, but for an
        /// escort they join the visible stack only when the ability has exactly one effect with
        /// exactly one target that is the escort itself.
        /// </summary>
        private FormationAbilityEffectBubble GetBubble(IEffectSourceWithBubble source, bool createIfNotFound = true)
        {
            if (bubblesBySource.ContainsKey(source))
            {
                return bubblesBySource[source];
            }

            if (!createIfNotFound)
            {
                return null;
            }

            var newBubble = bubblePool.GetNextObject();
            newBubble.Init(this, source);

            bool addBubble = true;
            if (HasHero && GetHero().IsEscort)
            {
                addBubble = false;
                FormationAbility formationAbility = (source as GameUtils.ICrusadersObject).GetThisAs<FormationAbility>();
                if (formationAbility != null)
                {
                    FormationAbilityDef def = formationAbility.Def;
                    if (def.Effects.Count == 1 && def.Effects[0].Targets.Count == 1 &&
                        def.Effects[0].Targets[0].IsSelf)
                    {
                        addBubble = true;
                    }
                }
            }
            if (addBubble)
            {
                bubbleStack.AddBubble(newBubble);
            }
            
            bubblesBySource.Add(source, newBubble);

            return newBubble;
        }

        public void RemoveFormationAbilityEffectBubble(FormationAbilityEffectHandler effect)
        {
            if (formationAbilityEffects.Contains(effect))
            {
                formationAbilityEffects.Remove(effect);

                RemoveEffectForBubble(effect);

                if (HasHero)
                {
                    CheckRemoveFakeHeroTargetEffect(hero, effect);
                }
            }
        }

        private void RemoveEffectForBubble(FormationAbilityEffectHandler effect)
        {
            FormationAbilityEffectBubble bubble = GetBubble(effect.Parent, false);
            if (bubble != null)
            {
                bubble.RemoveFormationAbilityEffect(effect);

                CheckBubbleHasEffects(bubble);
            }
        }

        /// <summary>
        /// A bubble is retired only when no formation-ability effect remains in it and the hero no
        /// longer holds effects from its source; it is then taken out of the stack and dictionary
        /// and returned to the pool.
        /// </summary>
        private void CheckBubbleHasEffects(FormationAbilityEffectBubble bubble)
        {
            if (!bubble.HasEffects)
            {
                if (!HasHero || !hero.HeroHasEffectsForBubble(bubble.Owner))
                {
                    bubbleStack.RemoveBubble(bubble);
                    bubblesBySource.Remove(bubble.Owner);

                    bubble.Clear();
                    bubblePool.ReturnObject(bubble);

                    if (OnRemoveEffectBubble != null)
                    {
                        OnRemoveEffectBubble();
                    }
                }
            }
        }

        /// <summary>
        /// While dragging, arrows start from the drag clip's origin instead of the slot.
        /// </summary>
        public VectorD GetSourceLocationGlobal()
        {
            if (isDragging)
            {
                return dragClip.LocalToGlobal(new VectorD(0, 0));
            }
            return LocalToGlobal(new VectorD(CenterOffsetX, CenterOffsetX));
        }

        public VectorD GetTargetLocationGlobal()
        {
            return LocalToGlobal(new VectorD(CenterOffsetX, CenterOffsetX));
        }

        FormationSlot FormationAbilities.FormationAbilityArrows.IArrowEndpoint.GetAsSlot()
        {
            return this;
        }

        /// <summary>
        /// Adds the hero graphic's local position to the slot's own position, giving the hero's
        /// place in the slot's parent space.
        /// </summary>
        public Vector2 GetHeroGlobalPosition()
        {
            return new Vector2(X + heroGraphic.X, Y + heroGraphic.Y);
        }

        /// <summary>
        /// Use count and drawable for one overlay GraphicDef.
        /// </summary>
        private class SlotOverlayInfo
        {
            public int Count;
            public Drawable Overlay;
        }

        public enum AttackingMonsterChangeType
        {
            MonsterStartedAttacking,
            MonsterStoppedAttacking
        }

        public enum FormationSlotSorting
        {
            Default,
            None,
            Top,
            Bottom
        }
    }
}
