/*
 * Models one enemy on the play area. A monster object is reused: Init resets its state for a new
 * life and schedules Activate after a delay, Activate hooks up effect callbacks, and Deactivate
 * unhooks them and clears overlays, timers and effects granted by the campaign rules. Each frame,
 * Update moves the monster along a short path in up to five sub-steps and ends the entry
 * ("transitioning") phase once it crosses the area's transition line. It then picks a formation
 * slot to attack and, once in range, deals damage or applies special kills. Incoming damage goes
 * through DamageMonster, which can cap it and calls Killed. Killed fires events, can chain
 * explosions and spawns follow-up monsters. Stuns, freeze effects and Pause/Resume all share one
 * pause counter, and overlay graphics are reference-counted by graphic, layer and scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.GameUtils;
using CrusadersGame.FormationAbilities;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using String = System.String;

namespace CrusadersGame.GameScreen {

    public class Monster : Drawable, IEffectSource, IEffectOwner, ICrusadersObject {

        public static readonly double ATTACK_DISTANCE = 100;
        public static readonly double ATTACK_THRESHOLD = 250;
        public static readonly double MONSTER_TRANSITION_THRESHOLD = 50;
        public static readonly double MONSTER_SPAWN_X_OFFSCREEN = 157;
        /// <summary>
        /// Entry walking speed used by GetCurrentSpeed while transitioning. It is then scaled by
        /// the area size, the spawn_speed_mod effect and the rules' SpawnSpeedMultiplier.
        /// </summary>
        public static readonly double BaseSpawnSpeed = 200;

        /// <summary>
        /// Set true by Activate and false by Deactivate and Killed. Update returns at once while it
        /// is false, so a monster waiting on its activation delay neither moves nor attacks.
        /// </summary>
        private bool active;

        /// <summary>
        /// Shared by every monster. Each projectile hands itself back to this pool from its OnDone
        /// callback.
        /// </summary>
        private static ObjectPool<MonsterProjectile, CrusadersGameController> projectilePool = new ObjectPool<MonsterProjectile, CrusadersGameController>();

        /// <summary>
        /// Raised at the very end of Killed with an optional special death graphic id and the
        /// damage type that caused the death.
        /// </summary>
        public System.Action<Monster, int?, MonsterDamageType> OnKilled;
        public System.Action<Monster> OnClicked;
        public System.Action<Monster> OnDoneTransitioning;

        private MonsterDef monsterDef;
        /// <summary>
        /// Holds the current walk. SetTarget rebuilds it as a start node at the current position
        /// plus one destination node, and Update advances it by speed times time.
        /// </summary>
        private Path movePath = new Path();
        private MonsterHealthBar healthBar = new MonsterHealthBar();
        private Drawable monsterGraphic = new Drawable();
        /// <summary>
        /// Product of the farthest/frontmost slow modifiers and the monster_speed_mod effect. It is
        /// rebuilt from 1 by UpdateBaseMoveSpeed each time it is used.
        /// </summary>
        private double baseSpeedMultiplier = 1;
        /// <summary>
        /// When non-null, replaces the def speed and the base multiplier in GetCurrentSpeed.
        /// PushBack sets it to 800, and every SetTarget call without the argument resets it to
        /// null.
        /// </summary>
        private float? tempMoveSpeed;
        /// <summary>
        /// Starts at MaxHealth and is set to -1 by Killed. DamageMonster only accepts damage while
        /// it is &gt;= 0.
        /// </summary>
        private double health;
        private float monsterScale = 1;
        private Engine.Utilities.SimpleTimer stunTimer = new Engine.Utilities.SimpleTimer();
        private Engine.Utilities.SimpleTimer healTimer = new Engine.Utilities.SimpleTimer();
        /// <summary>
        /// Repeats every second while a ranged monster that has a bullet graphic holds an attack
        /// target.
        /// </summary>
        private Engine.Utilities.SimpleTimer shootTimer = new Engine.Utilities.SimpleTimer();
        private Area parentArea;
        /// <summary>
        /// A slot can be chosen before the monster reaches it. isInRangeOfAttackTarget turns true
        /// only on the first frame the monster is close enough, and only then does damage start.
        /// </summary>
        private FormationSlot currentAttackTarget;
        private bool isInRangeOfAttackTarget;
        /// <summary>
        /// True from Init until X drops below the area's MonsterTransitionCompleteX. While true,
        /// the spawn speed is used, no damageable time accrues, pushbacks are ignored, and ranged
        /// monsters do not pick targets.
        /// </summary>
        private bool transitioning;

        /// <summary>
        /// The default walk ends at (-100, spawnY), so spawnY fixes the lane the monster walks in.
        /// </summary>
        private int spawnX;
        private int spawnY;

        /// <summary>
        /// Can be relaxed after spawning: CancelAtStartOnlyProperties clears it only when it came
        /// from the def's StartClickDamageOnly flag.
        /// </summary>
        private bool clickDamageOnly;
        private bool invisible;

        protected static GraphicDef slowedDef = GraphicFactory.Instance.GetGraphicDefByName("Effect_ShardRevealBlue");
        private EffectCollection effects;
        /// <summary>
        /// Set when the def starts the monster invisible or click-only. It is consumed once by
        /// CancelAtStartOnlyProperties.
        /// </summary>
        private bool hasCancelableEffects;
        private Engine.Utilities.SimpleTimer cancelEffectsTimer;
        /// <summary>
        /// Pairs each rules-defined monster effect with the Effect created from it. Deactivate uses
        /// these pairs to remove each effect or to extend it with a time limit.
        /// </summary>
        private List<Pair<GameRules.MonsterEffect, Effect>> monsterEffects;

        private bool isFarthestMonster;
        private bool isFrontmostMonster;
        /// <summary>
        /// Nesting counter shared by Pause/Resume, stuns and freeze effects. The monster only
        /// stands still and stops animating while it is above zero.
        /// </summary>
        protected int pauseCount;

        private CrusadersGameController controller;

        private SimpleTween hitTween;
        private float timeAlive;

        private Drawable heroGraphic;

        /// <summary>
        /// Seconds the monster has been out of its entry phase. It limits total damage for defs
        /// with MaxPercentDamagePerSecond.
        /// </summary>
        private double damageableTime = 0;

        /// <summary>
        /// Keeps the fractional pixels of rate-based pushback, because X only moves in whole
        /// pixels.
        /// </summary>
        private float pushbackFloat = 0;

        private bool stunned = false;

        /// <summary>
        /// inTempPushback comes from PushBack and clears when its path completes. inRatePushback
        /// comes from formation-ability pushback effects and clears when they stop applying.
        /// </summary>
        private bool inTempPushback;
        private bool inRatePushback;

        protected bool isPowerBoosting = false;
        protected float bossPowerScale = 1f;
        /// <summary>
        /// Recreated every 5 seconds by IncreasePower, so the boost keeps going until Deactivate
        /// stops it.
        /// </summary>
        protected Engine.Utilities.SimpleTimer powerBoostTimer;
        private Drawable powerBoostGraphic;
        protected SimpleTween powerScaleTween;
        private Engine.Utilities.SimpleTimer activationTimer = new Engine.Utilities.SimpleTimer();

        private List<AdditionalMonsterEffects> otherMonsterEffects = new List<AdditionalMonsterEffects>();

        /// <summary>
        /// Counts active effects per formation ability id. It lets begin and end events fire only
        /// on the 0-to-1 and 1-to-0 transitions.
        /// </summary>
        private Dictionary<int, int> countEffectsFromFA = new Dictionary<int, int>();

        /// <summary>
        /// One entry per distinct (graphic ID, IsBottom, Scale). Count is a reference count, and
        /// the drawable is removed when Count reaches zero.
        /// </summary>
        protected class MonsterOverlay {
            public GraphicDef Def;
            public Drawable Overlay;
            public int Count;
            public bool IsBottom;
            public float Scale;
        }
        protected List<MonsterOverlay> overlayGraphics = new List<MonsterOverlay>();
        /// <summary>
        /// Remembers which stun graphic was shown so that StunDone removes the same overlay,
        /// including a custom one passed to Stun.
        /// </summary>
        private GraphicDef lastStunGraphic;

        /// <summary>
        /// Called with a formation ability id when the first of its effects lands on this monster.
        /// OnEndTargetedByAbility is called when the last one is removed.
        /// </summary>
        public System.Action<int> OnBeginTargetedByAbility;
        public System.Action<int> OnEndTargetedByAbility;

        /// <summary>
        /// When true, a text child showing timeAlive is created and refreshed every frame.
        /// </summary>
        private bool timeAliveDebug = false;
        private Drawable timeAliveText;

        /// <summary>
        /// The effect collection is created once per object and owned by this monster. Its parent
        /// is attached to the area in Activate and detached in Deactivate.
        /// </summary>
        public Monster(CrusadersGameController controller) {
            this.controller = controller;
            this.effects = new EffectCollection(controller.ActiveCampaignData, this);
        }

        /// <summary>
        /// Cleared by Init, so each life must subscribe again.
        /// </summary>
        public System.Action<Monster> OnDeactivate;

        public bool Active {
            get { return active; }
        }

        public MonsterDef MonsterDef {
            get { return monsterDef; }
        }

        public double Health {
            get { return health; }
        }

        /// <summary>
        /// True only once the monster has reached its target, not while it is still walking toward
        /// it.
        /// </summary>
        public bool IsAttacking {
            get { return currentAttackTarget != null && isInRangeOfAttackTarget; }
        }

        public FormationSlot ActiveAttackTarget {
            get {
                if (currentAttackTarget == null || !isInRangeOfAttackTarget) {
                    return null;
                }
                return currentAttackTarget;
            }
        }

        public bool Transitioning {
            get { return transitioning; }
        }
        public bool ClickDamageOnly {
            get { return clickDamageOnly; }
        }
        public EffectCollection Effects {
            get { return effects; }
        }
        /// <summary>
        /// Recomputes speed only when the flag actually changes, so repeated assignments by the
        /// area cost nothing.
        /// </summary>
        public bool IsFarthestMonster {
            get { return this.isFarthestMonster; }
            set {
                if (value != this.isFarthestMonster) {
                    this.isFarthestMonster = value;
                    this.UpdateBaseMoveSpeed();
                }
            }
        }
        public bool IsFrontmostMonster {
            get { return this.isFrontmostMonster; }
            set {
                if (value != this.isFrontmostMonster) {
                    this.isFrontmostMonster = value;
                    this.UpdateBaseMoveSpeed();
                }
            }
        }
        /// <summary>
        /// Both slow effects are percentages added to 1 and multiplied together. For example,
        /// farthest -30 and frontmost -20 give 0.7 * 0.8 = 0.56. Any result below 1 shows the
        /// slowed overlay. Needs parentArea to be set, so it must not run before Init.
        /// </summary>
        public void UpdateBaseMoveSpeed() {
            this.baseSpeedMultiplier = 1;
            if (this.isFarthestMonster) {
                double reduceMod = 1 + effects.GetSingleEffectValue("farthest_monster_move_speed_reduce", null, 0, EffectCombineMode.Additive, new EffectQueryParams(parentArea.GameController)) / 100;
                this.baseSpeedMultiplier *= reduceMod;
            }
            if (this.isFrontmostMonster) {
                double reduceMod = 1 + effects.GetSingleEffectValue("closest_monster_move_speed_reduce", null, 0, EffectCombineMode.Additive, new EffectQueryParams(parentArea.GameController)) / 100;
                this.baseSpeedMultiplier *= reduceMod;
            }

            if(this.baseSpeedMultiplier < 1) {
                ShowSlowedAnimation();
            } else {
                HideSlowedAnimation();
            }

            // Applied after the overlay decision, so a slow coming only from monster_speed_mod
            // does not show the slowed overlay.
            this.baseSpeedMultiplier = effects.GetEffectValue("monster_speed_mod", this.baseSpeedMultiplier, new EffectQueryParams(controller));
        }
        /// <summary>
        /// Only the first nested pause stops the animation. Later pauses just add to the count,
        /// which Resume must undo one by one.
        /// </summary>
        public void Pause() {
            this.pauseCount++;
            if (this.pauseCount == 1) {
                StopWalking();
            }
        }
        /// <summary>
        /// Extra Resume calls at zero are ignored, so the counter cannot go negative.
        /// </summary>
        public void Resume() {
            if (this.pauseCount > 0) {
                this.pauseCount--;
                if (this.pauseCount == 0) {
                    StartWalking();
                }
            }
        }

        public Rect ClickRect {
            get { return this.LocalRectToGlobal(monsterGraphic.getBounds()); }
        }

        /// <summary>
        /// Clicks are ignored while the game is paused. The slash effect only appears when a click
        /// handler is attached.
        /// </summary>
        public void MonsterClicked(Drawable e) {
            if (controller.Paused) {
                return;
            }
            if (this.OnClicked != null) {
                this.parentArea.AddSlashUnderMouse();
                this.OnClicked(this);
            }
        }
        /// <summary>
        /// Restarting stops any running hit tween first. The graphic grows to 1.3 times
        /// monsterScale over 0.1 s, and OnFinish snaps it back to monsterScale.
        /// </summary>
        public void DoMonsterHitEffect() {
            if (this.hitTween == null) {
                this.hitTween = new SimpleTween();
            }
            hitTween.Stop();
            hitTween.Init(SetGraphicScale, SimpleTween.EaseLinear, monsterGraphic.ScaleX, monsterScale * 1.3f, 0.1f);
            hitTween.OnFinish = SetGraphicScale;
        }

        public float TimeAlive {
            get {
                return this.timeAlive;
            }
        }

        /// <summary>
        /// Reset for a reused object, so the order matters. parentArea and monsterDef must be set
        /// before SetGraphic. SetPosition and spawnY must come before SetDefaultWalkTarget, because
        /// SetTarget starts the path at the current X,Y and ends it at spawnY.
        /// </summary>
        public void Init(Area parentArea, MonsterDef monsterDef, int spawnX, int spawnY, float delay) {
            this.OnDeactivate = null;
            this.parentArea = parentArea;
            this.monsterDef = monsterDef;
            this.clickDamageOnly = monsterDef.ClickDamageOnly || monsterDef.StartClickDamageOnly;
            this.invisible = monsterDef.StartInvisible;
            // These start-only restrictions are lifted later by CancelAtStartOnlyProperties, on
            // the first damage taken or 0.5 s after the monster starts hitting a hero.
            if (monsterDef.StartClickDamageOnly || monsterDef.StartInvisible) {
                hasCancelableEffects = true;
            }
            movePath.Clear();
            SetGraphic();
            this.health = monsterDef.MaxHealth;
            this.healthBar.Init(monsterDef.Name + " Lvl " + monsterDef.Level, this.health);
            // An invisible monster shows no health bar. It is re-added when the invisibility is
            // cancelled.
            if (this.invisible) {
                this.removeChild(this.healthBar);
            } else {
                this.addChild(healthBar);
            }
            this.healthBar.X = -40;
            this.healthBar.Y = 25;
            SetPosition(spawnX, spawnY);
            this.spawnX = spawnX;
            this.spawnY = spawnY;
            SetDefaultWalkTarget();
            shootTimer.Stop();
            healTimer.Stop();
            this.currentAttackTarget = null;
            this.isInRangeOfAttackTarget = false;
            // Makes Update use the spawn speed until the transition line is crossed.
            this.transitioning = true;

            this.isPowerBoosting = false;
            if (this.powerBoostGraphic != null) {
                this.removeChild(this.powerBoostGraphic);
                this.powerBoostGraphic.gotoAndStop(0);
            }

            this.inTempPushback = false;
            this.inRatePushback = false;
            this.pushbackFloat = 0;
            this.damageableTime = 0;
            this.totalDamageTaken = 0;
            this.numRoyalCommand = 0;
            this.bossPowerScale = 1;

            this.pauseCount = 0;
            this.stunned = false;
            countEffectsFromFA.Clear();

            Activate(delay);
        }

        /// <summary>
        /// Reacts to a change in any effect whose key chains into monster_speed_mod, not only the
        /// key itself.
        /// </summary>
        private void EffectAmountChanged(EffectCollection collection, Effect effect) {
            if (EffectCollection.EffectInChain(effect.Key, "monster_speed_mod")) {
                UpdateBaseMoveSpeed();
            }
        }
        private void MonsterSpeedEffectCallback(EffectCollection.EventCallbackType type, Effect effect,
                                                EffectCollection collection) {
            this.UpdateBaseMoveSpeed();
        }
        
        /// <summary>
        /// When a hero sprite is borrowed, animation calls go to that nested graphic instead of the
        /// outer monster graphic.
        /// </summary>
        protected Drawable AnimationClip {
            get {
                return heroGraphic == null ? monsterGraphic : heroGraphic;
            }
        }
        
        /// <summary>
        /// The use_hero_sprite property takes a hero's graphic by id, mirrors it with ScaleX -1 and
        /// nests it inside the emptied monster graphic. Otherwise the def's own graphic is loaded.
        /// An invisible monster's graphic is detached from this object.
        /// </summary>
        public void SetGraphic() {
            if (monsterDef.Properties != null && monsterDef.Properties.ContainsKey("use_hero_sprite")) {
                HeroDef heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(monsterDef.Properties, "use_hero_sprite"));
                if (heroGraphic == null) {
                    heroGraphic = new Drawable();
                }
                heroGraphic.LoadFromGraphicID(heroDef.Graphic, -1, -1);
                heroGraphic.ScaleX = -1;
                heroGraphic.SetSequence(0, 0);
                monsterGraphic.ClearSprite();
                monsterGraphic.addChild(this.heroGraphic);
            } else {
                monsterGraphic.LoadFromGraphicID(monsterDef.Graphic, -1, -1);
            }
            if (invisible) {
                this.removeChild(this.monsterGraphic);
            } else {
                this.addChild(monsterGraphic);
            }
            UpdateScale();
        }

        private void UpdateScale() {
            CalculateMonsterScale();
            SetGraphicScale();
        }
        /// <summary>
        /// Starts from the def scale times bossPowerScale and multiplies it by any
        /// monster_scale_increase effects (their size_amount). For example, def scale 1.2 with a
        /// 1.01 boss scale gives 1.212 before effects.
        /// </summary>
        private void CalculateMonsterScale() {
            this.monsterScale = (float)effects.GetSingleEffectValue("monster_scale_increase", "size_amount", monsterDef.Scale * bossPowerScale, EffectCombineMode.Multiplicative, new EffectQueryParams(controller));
        }
        private void SetGraphicScale() {
            SetGraphicScale(monsterScale);
        }
        private void SetGraphicScale(float scale) {
            this.monsterGraphic.ScaleX = scale;
            this.monsterGraphic.ScaleY = scale;
        }
        private void MonsterScaleEffectCallback(EffectCollection.EventCallbackType type, Effect effect,
                                        EffectCollection collection) {
            this.UpdateScale();
        }
        /// <summary>
        /// Added pauses the monster and every other event type resumes it. Freezes share the pause
        /// counter with stuns, so a stun that ends during a freeze does not restart walking.
        /// </summary>
        private void MonsterFeezeEffectCallback(EffectCollection.EventCallbackType type, Effect effect,
                                        EffectCollection collection) {
            if (type == EffectCollection.EventCallbackType.Added) {
                Pause();
            } else {
                Resume();
            }
        }

        public void StopWalking() {
            AnimationClip.stop();
        }
        public void StartWalking() {
            AnimationClip.play();
        }

        /// <summary>
        /// Runs once per frame. Pushback is handled even while paused, but movement, targeting and
        /// attacking are skipped while pauseCount is above zero.
        /// </summary>
        public void Update(float timeElapsed) {

            if (!this.active) {
                return;
            }

            // Damage-cap time only accrues once the monster has fully entered.
            if (!this.transitioning) {
                damageableTime += timeElapsed;
            }

            this.UpdateRatePushbacks(timeElapsed);

            if (this.pauseCount > 0) {
                return;
            }

            // At most five sub-steps per frame. A step stops early at the transition line so that
            // the rest of the frame runs at walking speed instead of entry speed.
            int updateCount = 0;
            float timeLeft = timeElapsed;
            while (timeLeft > 0 && updateCount < 5) {
                float thisIteration = timeLeft;
                updateCount++;

                // Update position
                if (!this.movePath.Complete) {

                    // check for done transitioning
                    if (this.transitioning && this.X < this.parentArea.MonsterTransitionCompleteX) {
                        this.transitioning = false;
                        if (this.OnDoneTransitioning != null) {
                            this.OnDoneTransitioning(this);
                        }
                        if (monsterDef.HealsMonstersPercent != null) {
                            healTimer.Start(1, HealOtherMonsters, true);
                        }
                        StartEffects(false);
                    }

                    float moveSpeed = this.GetCurrentSpeed();
                    if (moveSpeed > 0) {
                        var currentState = this.movePath.GetCurrentState();

                        // update move target to be correct
                        Vector2 newMovePos = this.movePath.Move(timeLeft * moveSpeed);

                        if (this.X >= this.parentArea.MonsterTransitionCompleteX &&
                                newMovePos.x < this.parentArea.MonsterTransitionCompleteX) {

                            // hack? move the moster to the point to end transitioning,
                            // move the rest of the time and return to the state
                            this.movePath.RestoreState(currentState);

                            double xDist = newMovePos.x - this.X;

                            float timeToArrive = System.Math.Min(
                                1,
                                (parentArea.MonsterTransitionCompleteX- X - 5) / (float) xDist + .001f);
                            newMovePos = this.movePath.Move(timeLeft * moveSpeed * timeToArrive);
                            thisIteration = timeLeft * timeToArrive;
                        }

                        // Positions are truncated to whole pixels.
                        this.SetPosition((int) newMovePos.x, (int) newMovePos.y);
                    }
                } else {
                    // A finished path ends any temporary pushback and stops stepping for this
                    // frame.
                    this.inTempPushback = false;
                    break;
                }
                timeLeft -= thisIteration;
            }

            // Check if any attack targets are in range
            if (currentAttackTarget == null && !this.InPushBack) {
                bool attackTargetSet = false;
                FormationSlot checkSlot = this.parentArea.GetAttackTarget();
                if (checkSlot != null) {
                    // Melee monsters lock on within twice their attack range. Ranged monsters lock
                    // on at any distance once they have finished entering.
                    if (this.X - checkSlot.AttackX < this.monsterDef.AttackRange*2 ||
                        (this.monsterDef.RangedDamage && !this.transitioning)) {
                        this.currentAttackTarget = checkSlot;
                        this.isInRangeOfAttackTarget = false;

                        if (this.monsterDef.RangedDamage && this.monsterDef.RangedDamagedBullet.HasValue) {
                            // Repeats every second until the target is lost or the monster
                            // deactivates.
                            shootTimer.Start(1, ShootProjectile, true);
                        }
                        if (!this.monsterDef.RangedDamage) {
                            this.GotoAttackTarget();
                        }
                        attackTargetSet = true;
                    }
                }

                // if at the end of the walk and not attack target is near
                if(this.movePath.Complete && !attackTargetSet) {
                    this.SetDefaultWalkTarget();
                }
            }

            if (this.currentAttackTarget != null) {
                // Projectile-type monsters must reach within 5 px of the slot, other monsters
                // within their attack range. Both checks use the vertical and horizontal distance.
                float withinAttackDistance = (float)this.monsterDef.AttackRange;
                if (this.monsterDef.IsProjectile) {
                    withinAttackDistance = 5;
                }
                // Already walking toward attack, keep checking the distance
                if (this.monsterDef.RangedDamage &&
                        this.X - this.currentAttackTarget.AttackX < this.monsterDef.AttackRange * 2) {
                    this.GotoAttackTarget(); // ensures monster can hit unmoving targets
                }
                // Ranged monsters count as in range at once, wherever they stand.
                if ((Math.Abs(this.Y - this.currentAttackTarget.AttackY) <= withinAttackDistance &&
                         this.X - this.currentAttackTarget.AttackX <= withinAttackDistance)
                    || this.monsterDef.RangedDamage) {

                    // he just started attacking
                    if (!this.isInRangeOfAttackTarget) {
                        this.isInRangeOfAttackTarget = true;

                        if (this.monsterDef.DiesAtFormation) {
                            this.health = 0;
                            this.healthBar.Health = 0;
                            this.Killed(MonsterDamageType.Other);
                            return;
                        }
                        this.currentAttackTarget.AddAttacker(this);
                        if (this.currentAttackTarget.HasHero && !stunned) {
                            Hero hero = currentAttackTarget.GetHero();
                            if (hero.CheckHasEffect("stun_monster_on_attack")) {
                                // Only the first matching effect's stun_time in seconds is used.
                                // Stun does nothing if the monster is already stunned.
                                Effect effect = hero.Effects.GetEffectsByKeyWithParent("stun_monster_on_attack").First();
                                if (effect.Data.ContainsKey("stun_time")) {
                                    Stun((float)SafeRead.Double(effect.Data, "stun_time"));
                                }
                            }
                        }
                    }

                    if (this.monsterDef.PowerBoosts && !this.isPowerBoosting) { //if power boosts and not already boosting
                        this.StartPowerBoosting();
                    }

                    // attacked, but hero is within range
                    if (this.monsterDef.InstaWipe) {
                        this.parentArea.AreaFailed();
                    } else if (this.monsterDef.InstaKill == "hero") {
                        this.currentAttackTarget.KillHero();
                    } else if (this.monsterDef.InstaKill == "col") {
                        foreach (FormationSlot fSlot in controller.Formation.Slots) {
                            if (fSlot.SlotDef.Column == this.currentAttackTarget.SlotDef.Column) {
                                fSlot.KillHero();
                            }
                        }
                    } else if (this.monsterDef.InstantDamage != null) {
                        // The amount is a percentage of each hero's own max health. For example,
                        // 25 on a 400-health hero deals 100 per application.
                        double amount = SafeRead.Double(this.monsterDef.InstantDamage, "amount")/100;
                        List<FormationSlot> targets = new List<FormationSlot>();
                        if (this.monsterDef.InstantDamage.ContainsKey("targets")) {
                            List<String> targetTypes = SafeRead.ListString(this.monsterDef.InstantDamage, "targets");
                            foreach(String targetType in targetTypes) {
                                switch (targetType) {
                                    case "hero":
                                        targets.Add(currentAttackTarget);
                                        break;
                                    case "col":
                                        // The column match also includes the target slot itself,
                                        // so listing both "hero" and "col" adds that slot twice.
                                        targets.AddRange(controller.Formation.Slots.Where(s => s.SlotDef.Column == currentAttackTarget.SlotDef.Column));
                                        break;
                                }
                            }
                        } else {
                            targets.Add(currentAttackTarget);
                        }
                        foreach(FormationSlot slot in targets) {
                            // Empty slots and invincible escorts are skipped.
                            if (slot.HasHero && slot.GetHero().Type != Hero.HeroType.InvincibleEscort) {
                                slot.DamageHero(slot.GetHero().MaxHealth * amount, true);
                            }
                        }
                    } else {
                        double takeDamageMod = this.GetAttackDamageMod();
                        // AttackDamage is per second. For example, 10 damage * 0.05 s * a 1.5 mod
                        // gives 0.75 this frame.
                        this.currentAttackTarget.DamageHero(monsterDef.AttackDamage * timeElapsed * takeDamageMod, false);

                        // Start-only invisibility and click-only status end 0.5 s after the
                        // monster starts dealing damage. The timer is created once and restarted
                        // only while it is not already running.
                        if (this.hasCancelableEffects) {
                            if (cancelEffectsTimer == null) {
                                cancelEffectsTimer = new Engine.Utilities.SimpleTimer(.5f, CancelAtStartOnlyProperties, false);
                            } else if(!cancelEffectsTimer.Active) {
                                cancelEffectsTimer.Start(.5f, CancelAtStartOnlyProperties, false);
                            }
                        }
                    }

                    if (this.monsterDef.DieAfterDamageHero) {
                        this.health = 0;
                        this.healthBar.Health = 0;
                        this.Killed(MonsterDamageType.Other, monsterDef.DieAfterDamageGraphicID);
                    }
                }
            }

            // lost the attacktarget
            if (this.currentAttackTarget != null && !this.currentAttackTarget.ContainsTargetableHero) {
                shootTimer.Stop();
                this.currentAttackTarget.RemoveAttacker(this);
                this.currentAttackTarget = null;
                this.isInRangeOfAttackTarget = false;
                this.SetTarget(-100, (int) this.Y);
            }

            // Killed sets health to -1, so dead monsters stop counting time.
            if (health > 0) {
                this.timeAlive += timeElapsed;
                if (this.timeAliveDebug) {
                    UpdateTimeAlive();
                }
            }
        }

        /// <summary>
        /// Sums the amounts of pushback_monster_if_has_fa effects whose formation ability currently
        /// targets this monster. Each amount is a percentage of the default play area width per
        /// second, scaled by area size. For example, 10% over a 1000 px width at scale 1 during
        /// 0.05 s moves the monster 5 px.
        /// </summary>
        private void UpdateRatePushbacks(float timeElapsed) {
            bool isBeingPushedBack = false;
            if (!this.transitioning) {
                double pushbackAmount = 0;
                foreach (var effect in effects.GetEffectsByKeyWithParent("pushback_monster_if_has_fa",
                    new EffectQueryParams(controller))) {
                    var formationAbilityId = SafeRead.Int(effect.Data, "id");
                    if (!IsTargetedByFormationAbility(formationAbilityId)) {
                        continue;
                    }

                    // When pushback starts, drop the attack target and clear the path so walking
                    // stops.
                    if (!this.inRatePushback) {
                        this.inRatePushback = true;
                        this.RemoveCurrentAttackTarget();
                        this.movePath.Clear();
                    }
                    pushbackAmount += effect.Amount;
                    isBeingPushedBack = true;
                }
                if (isBeingPushedBack) {
                    double moveAmount = System.Math.Max(0, pushbackAmount / 100 *
                        GamePlayAreaRect.DEFAULT_PLAY_AREA_WIDTH *
                        this.parentArea.AreaSizeSpeedScale * timeElapsed);
                    this.pushbackFloat += (float)moveAmount;
                    double moveAmountFloat = System.Math.Abs(this.pushbackFloat);
                    // Only whole pixels are applied and the remainder is kept. X is capped at the
                    // transition line so the monster is never pushed back into the entry zone.
                    if (moveAmountFloat > 1) {
                        int roundedMoveAmount = (int)System.Math.Floor(moveAmountFloat);
                        this.X = System.Math.Min(parentArea.MonsterTransitionCompleteX,
                            this.X + roundedMoveAmount);
                        this.pushbackFloat -= roundedMoveAmount;
                    }
                }
            }

            // When pushback ends, add the current position as a node to the path that was cleared
            // when it started.
            if (!isBeingPushedBack && this.inRatePushback) {
                this.movePath.AddNode(new Vector2(this.X, this.Y));
                this.inRatePushback = false;
            }
        }
        public bool Stunned {
            get {
                return stunned;
            }
        }
        /// <summary>
        /// Stuns do not stack or extend. A second stun while stunned returns false and leaves the
        /// first timer running.
        /// </summary>
        public bool Stun(float time, int? stunGraphic = null) {
            if (stunned) {
                return false;
            }
            stunned = true;
            ShowStunnedAnimation(stunGraphic);
            Pause();
            this.stunTimer.Start(time, StunDone);
            return true;
        }
        /// <summary>
        /// Applies the effects that the campaign rules list for this def ID, choosing the
        /// entry-time set or the death-time set by atDeath. By default they go on the campaign
        /// data. With random_hero they go on a living non-escort hero, and they are skipped when
        /// there is none. Each created effect is recorded for Deactivate.
        /// </summary>
        private void StartEffects(bool atDeath) {
            if (controller.ActiveCampaignData.CurrentRules.MonsterEffects != null &&
                controller.ActiveCampaignData.CurrentRules.MonsterEffects.ContainsKey(this.monsterDef.ID)) {
                if (this.monsterEffects == null) {
                    this.monsterEffects = new List<Pair<GameRules.MonsterEffect, Effect>>();
                }
                foreach (GameRules.MonsterEffect monsterEffect in controller.ActiveCampaignData.CurrentRules.MonsterEffects[this.monsterDef.ID].Effects) {
                    if (monsterEffect.StartAtDeath == atDeath) {
                        IEffectOwner target = controller.ActiveCampaignData;
                        if (monsterEffect.Targets != null) {
                            switch (monsterEffect.Targets) {
                                case "random_hero":
                                    List<FormationSlot> targets = controller.Formation.Slots.Where(slot => slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().Alive).ToList();
                                    if (targets.Count > 0) {
                                        // Picks an index in proportion: with 3 candidates, a roll
                                        // of 0.7 gives Floor(2.1) = 2.
                                        int choice = (int)Math.Floor(Utils.RandomDouble() * targets.Count);
                                        target = targets[choice].GetHero();
                                    } else {
                                        target = null;
                                    }
                                    break;
                            }
                        }
                        if (target != null) {
                            Effect newEffect = new Effect(this, monsterEffect.EffectString, monsterEffect.Data);
                            controller.ActiveCampaignData.AddEffect(newEffect, target);
                            monsterEffects.Add(new Pair<GameRules.MonsterEffect, Effect>(monsterEffect, newEffect));
                        }
                    }
                }
                controller.ActiveCampaignData.DisplayValuesUpdated(true);
            }
        }
        /// <summary>
        /// Fires from the monster's position toward the current target. The projectile goes back to
        /// the shared pool when it reports done.
        /// </summary>
        private void ShootProjectile() {
            if (currentAttackTarget != null && monsterDef.RangedDamagedBullet != null) {
                MonsterProjectile projectile = projectilePool.GetNextObject(controller);
                projectile.X = x;
                projectile.Y = y + 1;
                projectile.OnDone = () => {
                    projectilePool.ReturnObject(projectile);
                };
                projectile.Go(currentAttackTarget, (int)monsterDef.RangedDamagedBullet, monsterDef.RangedDamagedBulletFlip);
            }
        }
        /// <summary>
        /// Heals each chosen monster by a percentage of its own max health. For example, 10% heals
        /// 50 on a 500-health monster, capped at its max. The HashSet keeps overlapping target
        /// types such as "all" and "self" from healing one monster twice.
        /// </summary>
        private void HealOtherMonsters() {
            double healAmount = ((double)monsterDef.HealsMonstersPercent) / 100;
            var monstersToHeal = new HashSet<Monster>();
            foreach (String target in this.MonsterDef.HealsMonstersTargets) {
                switch (target) {
                    case "all":
                        monstersToHeal.AddRange(this.parentArea.ActiveMonsters);
                        break;
                    case "all_but_self":
                        foreach (Monster monster in this.parentArea.ActiveMonsters) {
                            if (monster != this) {
                                monstersToHeal.Add(monster);
                            }
                        }
                        break;
                    case "all_different":
                        foreach (Monster monster in this.parentArea.ActiveMonsters) {
                            if (monster.MonsterDef.ID != this.MonsterDef.ID) {
                                monstersToHeal.Add(monster);
                            }
                        }
                        break;
                    case "self":
                        monstersToHeal.Add(this);
                        break;
                }
            }
            foreach (Monster monster in monstersToHeal) {
                monster.HealMonster(monster.MonsterDef.MaxHealth * healAmount);
            }
        }
        /// <summary>
        /// Projectile-type monsters aim at the slot point itself. Melee monsters stop AttackRange
        /// to the right of it, with a random vertical offset of up to 4 px either way.
        /// </summary>
        private void GotoAttackTarget() {
            if (this.monsterDef.IsProjectile) {
                this.SetTarget(currentAttackTarget.AttackX, currentAttackTarget.AttackY);
            } else {
                this.SetTarget(currentAttackTarget.AttackX + (int)this.monsterDef.AttackRange,
                    (int)(currentAttackTarget.AttackY + 4 - Utils.RandomDouble() * 8));
            }
        }

        /// <summary>
        /// Def speed times the area-size scale times the base multiplier. tempMoveSpeed replaces
        /// both the def speed and the multiplier, and the entry phase replaces everything with the
        /// spawn speed. For example, speed 50, scale 1.5 and multiplier 0.8 give 60 px/s.
        /// </summary>
        private float GetCurrentSpeed() {

            float gameModeSpeedScale = (float)this.parentArea.AreaSizeSpeedScale;

            // if the monsters past the point where the formation begins,
            // reset the moveSpeedScale
            if (X < GamePlayAreaRect.DEFAULT_FORMATION_WIDTH) {
                gameModeSpeedScale = 1;
            }

            float moveSpeed = (float) (monsterDef.Speed * gameModeSpeedScale *
                                       this.baseSpeedMultiplier);

            if (this.tempMoveSpeed != null) {
                moveSpeed = (float) (tempMoveSpeed * gameModeSpeedScale);
            }

            if (this.transitioning) {
                double spawnSpeedMod = parentArea.Effects.GetEffectValue("spawn_speed_mod", 1, new EffectQueryParams(parentArea.GameController));
                spawnSpeedMod = System.Math.Max(.1, spawnSpeedMod); // Don't support setting <= 0 (cannot go in reverse)
                moveSpeed = (float) (Monster.BaseSpawnSpeed * gameModeSpeedScale * spawnSpeedMod * controller.ActiveCampaignData.CurrentRules.SpawnSpeedMultiplier);
            }

            return moveSpeed;
        }

        /// <summary>
        /// The flare graphic is created and attached once. After that, every 5 seconds
        /// IncreasePower raises damage and slightly grows the monster.
        /// </summary>
        protected void StartPowerBoosting() {
            if (this.powerBoostGraphic == null) {
                this.powerBoostGraphic = new Drawable("LevelUpFlare");
                this.addChild(this.powerBoostGraphic);
                this.powerBoostGraphic.gotoAndPlay(0);
                this.powerBoostGraphic.Y = 40;
            }
            this.isPowerBoosting = true;
            this.powerBoostTimer = new Engine.Utilities.SimpleTimer(5, IncreasePower);
        }
        /// <summary>
        /// Multiplies AttackDamage on the MonsterDef object itself by 1.4, so the increase
        /// compounds: 10, 14, 19.6 and so on.
        /// </summary>
        protected void IncreasePower() {
            this.monsterDef.AttackDamage *= 1.4;
            PowerBoostScaleUp(1.01f, .2f);
            this.powerBoostTimer = new Engine.Utilities.SimpleTimer(5, IncreasePower);
        }
        /// <summary>
        /// Raises the boss scale by the given factor, tweens the graphic to 0.05 above the new size
        /// over half the time, then settles back to the new size over the other half.
        /// </summary>
        protected void PowerBoostScaleUp(float amount, float time) {
            if (this.powerScaleTween == null) {
                this.powerScaleTween = new SimpleTween();
            }
            this.powerScaleTween.Stop();
            this.bossPowerScale *= amount;
            this.CalculateMonsterScale();
            this.powerScaleTween.Init(this.SetGraphicScale, SimpleTween.EaseLinear, monsterGraphic.ScaleX, this.monsterScale + .05f, time/2);
            this.powerScaleTween.OnFinish = () => {
                ScaleUpTop(time);
            };
        }
        protected void ScaleUpTop(float time) {
            this.powerScaleTween = new SimpleTween(this.SetGraphicScale, SimpleTween.EaseLinear, monsterGraphic.ScaleX, this.monsterScale, time/2);
            this.powerScaleTween.OnFinish = this.UpdateScale;
        }
        
        /// <summary>
        /// Adds the slowed overlay only when it is missing, so its count stays at 1 and one Hide
        /// removes it.
        /// </summary>
        public void ShowSlowedAnimation() {
            if (FindOverlay(slowedDef, true, 2f, false) == null) {
                AddOverlayGraphic(slowedDef, true, 2f);
            }
        }
        public void HideSlowedAnimation() {
            RemoveOverlayGraphic(slowedDef, true, 2f);
        }
        private static GraphicDef stunnedDef = GraphicFactory.Instance.GetGraphicDefByID(4175);
        /// <summary>
        /// A caller-supplied graphic id replaces the default stun graphic. It is remembered so the
        /// same overlay is removed later.
        /// </summary>
        private void ShowStunnedAnimation(int? stunGraphic = null) {
            lastStunGraphic = stunnedDef;
            if (stunGraphic.HasValue) {
                lastStunGraphic = GraphicFactory.Instance.GetGraphicDefByID(stunGraphic.Value);
            }

            if (FindOverlay(lastStunGraphic, false, 1f, false) == null) {
                AddOverlayGraphic(lastStunGraphic, false, 1f);
            }
        }
        
        /// <summary>
        /// Resumes through the shared counter, so a monster that is also frozen stays still.
        /// </summary>
        private void StunDone() {
            stunned = false;
            Resume();
            RemoveOverlayGraphic(lastStunGraphic, false, 1f);
        }

        public void SetPosition(int x, int y) {
            this.X = x;
            this.Y = y;
        }
        /// <summary>
        /// Only applies while walking the default route and not being pushed back. It keeps the
        /// fraction of the route already walked. For example, an old spawn X of 900 and a current X
        /// of 400 give |(-100-400)/1000| = 0.5, so the new path starts at 50%.
        /// </summary>
        public void UpdateSpawnPosition(int spawnX, int spawnY) {
            int previousSpawnX = this.spawnX;

            //only update spawn position if the monster still hasn't reached
            //the final point on it's path AND is not currently being pushed back
            if (!this.movePath.Complete && !this.InPushBack) {

                this.spawnX = spawnX;
                this.spawnY = spawnY;

                // Set the new path to be the same percentage of the old walk
                float percentComplete = 1 - System.Math.Max(
                    0, System.Math.Min(1, System.Math.Abs(
                        (-100 - this.X) / (float) (previousSpawnX + 100))));

                this.movePath.Clear();
                int endX = -100;
                int endY = spawnY;
                this.movePath.AddNode(new Vector2(spawnX, spawnY));
                this.movePath.AddNode(new Vector2(endX, endY));
                this.movePath.PercentAlongPath = percentComplete;
            }
        }
        /// <summary>
        /// Also ends any temporary pushback, since the monster is walking its normal route again.
        /// </summary>
        private void SetDefaultWalkTarget() {
            this.inTempPushback = false;
            int endX = -100;
            int endY = spawnY;
            SetTarget(endX, endY);
        }

        /// <summary>
        /// Every new path starts from the current position. A borrowed hero sprite that is still
        /// attached plays its own sequence, and the monster graphic otherwise plays sequence 2.
        /// </summary>
        public void SetTarget(int x, int y, float? tempMoveSpeed = null) {
            this.movePath.Clear();
            this.movePath.AddNode(new Vector2(X, Y));
            this.movePath.AddNode(new Vector2(x, y));

            if (heroGraphic != null && heroGraphic.HasParent) {
                heroGraphic.SetSequence(0, 0, false);
            } else {
                monsterGraphic.SetSequence(2, 0, false);
            }
            AnimationClip.gotoAndPlay(1);
            this.tempMoveSpeed = tempMoveSpeed;
        }
        /// <summary>
        /// Delayed activation. Deactivate stops this timer, so a monster released before the delay
        /// never activates.
        /// </summary>
        public void Activate(float delay) {
            activationTimer.Start(delay, Activate);
        }
        /// <summary>
        /// Links the effects to the area, subscribes to them, and replays callbacks for effects
        /// already present so that freezes or scale changes applied before activation take hold.
        /// The monster's extra area effects are registered here and removed in Deactivate.
        /// </summary>
        public void Activate() {
            this.active = true;
            HideSlowedAnimation();
            RemoveOverlayGraphic(stunnedDef, false, 1f);
            effects.Parent = controller.Area.Effects;
            effects.EffectAdded += CheckEffectAdded;
            effects.EffectRemoved += CheckEffectRemoved;
            effects.AddCallback("monster_scale_increase", MonsterScaleEffectCallback);
            effects.AddCallback("freeze_monster", MonsterFeezeEffectCallback);
            effects.FireCallbacksForAllLocalEffects();
            timeAlive = 0;
            if (timeAliveDebug) {
                UpdateTimeAlive();
            }
            foreach (AdditionalMonsterEffects additionalEffects in monsterDef.GetOtherMonsterEffects()) {
                otherMonsterEffects.Add(additionalEffects);
                parentArea.AddAdditionalMonsterEffects(this, additionalEffects);
            }

            this.UpdateBaseMoveSpeed();
            this.effects.AddCallback("monster_speed_mod", MonsterSpeedEffectCallback);
            this.effects.EffectAmountChanged += EffectAmountChanged;

            if (monsterDef.AdditionalOverlayGraphic != null) {
                AddOverlayGraphic(GraphicFactory.Instance.GetGraphicDefByID((int)monsterDef.AdditionalOverlayGraphic));
            }
        }

        /// <summary>
        /// True while at least one effect from that formation ability sits on this monster.
        /// </summary>
        public bool IsTargetedByFormationAbility(int formationAbilityId) {
            return countEffectsFromFA.ContainsKey(formationAbilityId) && countEffectsFromFA[formationAbilityId] > 0;
        }

        /// <summary>
        /// Counts effects per formation ability and fires the begin event only on the first one. It
        /// also shows an effect's overlay graphic or swaps in a replacement monster graphic,
        /// dropping any borrowed hero sprite.
        /// </summary>
        private void CheckEffectAdded(EffectCollection collection, Effect effect) {
            FormationAbility formationAbility = effect.Source.GetThisAs<FormationAbility>();
            if (formationAbility != null) {
                if (!countEffectsFromFA.ContainsKey(formationAbility.Def.ID)) {
                    countEffectsFromFA.Add(formationAbility.Def.ID, 0);
                }
                countEffectsFromFA[formationAbility.Def.ID]++;
                if (countEffectsFromFA[formationAbility.Def.ID] == 1 &&
                    this.OnBeginTargetedByAbility != null) {
                    this.OnBeginTargetedByAbility(formationAbility.Def.ID);
                }
            }
            if (effect.Data.ContainsKey("active_graphic_id")) {
                int id = SafeRead.Int(effect.Data, "active_graphic_id");
                GraphicDef activeGraphic = GraphicFactory.Instance.GetGraphicDefByID(id);
                AddOverlayGraphic(activeGraphic);
            }
            if (effect.Data.ContainsKey("change_monster_graphic_id")) {
                RemoveHeroGraphic();
                monsterGraphic.LoadFromGraphicID(SafeRead.Int(effect.Data, "change_monster_graphic_id"), -1, -1);
            }

        }
        /// <summary>
        /// The decrement is guarded so a removal without a matching add cannot go negative. The end
        /// event fires only when the count returns to zero, and the def graphic is restored.
        /// </summary>
        private void CheckEffectRemoved(EffectCollection collection, Effect effect) {
            FormationAbility formationAbility = effect.Source.GetThisAs<FormationAbility>();
            if (formationAbility != null && countEffectsFromFA.ContainsKey(formationAbility.Def.ID) &&
                countEffectsFromFA[formationAbility.Def.ID] > 0) {
                countEffectsFromFA[formationAbility.Def.ID]--;
                if (countEffectsFromFA[formationAbility.Def.ID] == 0 &&
                    this.OnEndTargetedByAbility != null) {
                    this.OnEndTargetedByAbility(formationAbility.Def.ID);
                }
            }
            if (effect.Data.ContainsKey("active_graphic_id")) {
                int id = SafeRead.Int(effect.Data, "active_graphic_id");
                GraphicDef activeGraphic = GraphicFactory.Instance.GetGraphicDefByID(id);
                RemoveOverlayGraphic(activeGraphic);
            }
            if (effect.Data.ContainsKey("change_monster_graphic_id")) {
                RemoveHeroGraphic();
                monsterGraphic.LoadFromGraphicID(monsterDef.Graphic, -1, -1);
            }
        }
        public void UpdateTimeAlive() {
            if (this.timeAliveText == null) {
                this.timeAliveText = new Drawable();
                this.addChild(this.timeAliveText);
                this.timeAliveText.Y = -100;
            }
            this.timeAliveText.SetText("Alive - " + this.timeAlive, "Verdana12", "left");
        }
        /// <summary>
        /// Tears down everything Activate and Init set up. Rule effects marked to persist are
        /// re-added with a time limit and a generic source so they outlive the monster, and the
        /// rest are removed. OnDeactivate is raised last.
        /// </summary>
        public void Deactivate() {
            if (this.powerScaleTween != null) {
                this.powerScaleTween.Stop();
            }
            if (this.powerBoostTimer != null) {
                this.powerBoostTimer.Stop();
            }
            this.effects.RemoveCallback("monster_speed_mod", MonsterSpeedEffectCallback);
            this.effects.RemoveCallback("monster_scale_increase", MonsterScaleEffectCallback);
            this.effects.RemoveCallback("freeze_monster", MonsterFeezeEffectCallback);
            this.effects.EffectAmountChanged -= EffectAmountChanged;

            healTimer.Stop();
            shootTimer.Stop();
            RemoveHeroGraphic();
            RemoveCurrentAttackTarget();
            active = false;

            this.activationTimer.Stop();

            effects.EffectAdded -= CheckEffectAdded;
            effects.EffectRemoved -= CheckEffectRemoved;
            effects.Parent = null;
            effects.ClearEffects();
            countEffectsFromFA.Clear();
            if (monsterEffects != null) {
                foreach (Pair<GameRules.MonsterEffect, Effect> effectPair in monsterEffects) {
                    GameRules.MonsterEffect data = effectPair.First;
                    if (data.PersistAfterDeathSeconds != null) {
                        Effect effect = effectPair.Second;
                        controller.ActiveCampaignData.RemoveEffect(effect);
                        effect.SetTimeLimit((float)data.PersistAfterDeathSeconds);
                        effect.UpdateSource(new SimpleEffectSource("Monster"));
                        controller.ActiveCampaignData.AddEffect(effect, effect.Target);
                    } else {
                        controller.ActiveCampaignData.RemoveEffect(effectPair.Second);
                    }
                }
                monsterEffects.Clear();
                controller.ActiveCampaignData.DisplayValuesUpdated(true);
            }
            if (this.powerBoostGraphic != null) {
                removeChild(powerBoostGraphic);
                this.powerBoostGraphic.gotoAndStop(0);
            }
            foreach (AdditionalMonsterEffects additionalEffects in otherMonsterEffects) {
                parentArea.RemoveAdditionalMonsterEffects(this, additionalEffects);
            }
            otherMonsterEffects.Clear();

            // Every overlay is removed at once, whatever its count.
            foreach (MonsterOverlay overlay in overlayGraphics) {
                RemoveOverlay(overlay);
            }
            overlayGraphics.Clear();

            if (cancelEffectsTimer != null) {
                cancelEffectsTimer.Stop();
            }
            if (OnDeactivate != null) {
                OnDeactivate(this);
            }
        }

        private void RemoveHeroGraphic() {
            if (this.heroGraphic != null) {
                this.heroGraphic.stop();
                this.heroGraphic.RemoveFromParent();
                this.heroGraphic.ClearSprite();
            }
        }

        public enum MonsterDamageType {
            Click,
            DPS,
            Other,
            ProjectileOrProjectileExplosion,
        }

        private double totalDamageTaken = 0;
        /// <summary>
        /// Returns true only when this call killed the monster. Indestructible and dead monsters
        /// take nothing, and click-only monsters ignore non-click damage. For example, cap 10%/s,
        /// 1000 max health and 3 s damageable allow 300 in total; after 250 taken, at most 50 more
        /// is applied.
        /// </summary>
        public bool DamageMonster(double amount, MonsterDamageType damageType) {
            bool isAlive = !monsterDef.Indestructible && health >= 0;
            if (ClickDamageOnly && damageType != MonsterDamageType.Click) {
                isAlive = false;
            }
            if (isAlive) {
                amount *= GetTakeDamageMod();
                if (monsterDef.MaxPercentDamagePerSecond != null) {
                    double maxDamage = Math.Floor(damageableTime * (((double)monsterDef.MaxPercentDamagePerSecond) / 100) * monsterDef.MaxHealth);
                    amount = Math.Max(0, Math.Min(amount, maxDamage - totalDamageTaken));
                }
                if (amount > 0) {
                    health -= amount;
                    totalDamageTaken += amount;
                    healthBar.Health = this.health;
                    // Surviving click hits put one new effect on this monster for each
                    // effect_on_clicked_monster chip.
                    if (health > 0 && damageType == MonsterDamageType.Click) {
                        foreach (var chip in effects.GetEffectsByKeyWithParent("effect_on_clicked_monster")) {
                            Dictionary<string, object> effectData = SafeRead.DictStrObj(chip.Data, "effect");
                            var effect = new Effect(new SimpleEffectSource("clicking on this monster"), null, effectData);
                            if (effectData.ContainsKey("time_stack_type")) {
                                effect.TimeStackType = CrusadersGame.Defs.EffectDef.GetTimeStackType(SafeRead.GetString(effectData, "time_stack_type"));
                            }
                            controller.ActiveCampaignData.AddEffect(effect, this);
                        }
                    }
                }
                // Any accepted hit, even one capped to zero, ends the start-only invisibility and
                // click-only status.
                CancelAtStartOnlyProperties();
                if (health <= 0) {
                    Killed(damageType);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Caps at max health. It does not check whether the monster is already dead.
        /// </summary>
        public void HealMonster(double amount) {
            health = Math.Min(monsterDef.MaxHealth, health + amount);
            healthBar.Health = health;
        }

        public double GetTakeDamageMod() {
            return effects.GetEffectValue("monster_take_damage_mod", 1, new EffectQueryParams(parentArea.GameController));
        }
        public double GetAttackDamageMod() {
            return effects.GetEffectValue("monster_attack_damage_mod", 1, new EffectQueryParams(parentArea.GameController));
        }

        /// <summary>
        /// Fires the early kill event, applies death-time rule effects, rolls death explosions,
        /// releases the target and spawns follow-up monsters, then marks the monster dead and
        /// raises OnKilled.
        /// </summary>
        public void Killed(MonsterDamageType damageType, int? specialDeathGraphic = null) {
            controller.ActiveCampaignData.EventDispatcher.FireEarlyMonsterKilled(this, damageType);
            StartEffects(true);
            foreach (Effect effect in effects.GetEffectsByKeyWithParent("chance_monster_death_explodes")) {
                if (effect.Data.ContainsKey("chance") && effect.Data.ContainsKey("damage") && effect.Data.ContainsKey("radius")) {
                    double chance = SafeRead.Double(effect.Data, "chance");
                    double chanceMod = effects.GetEffectValue("monster_explodes_chance_mod", 0, new EffectQueryParams(controller));
                    chance += chanceMod;
                    // Chance is a percentage plus its modifier. For example, 20 + 5 = 25 becomes
                    // 0.25, and a roll of at most 0.25 explodes.
                    chance = chance / 100;
                    double randomChance = Utils.RandomDouble();
                    if (randomChance <= chance) {
                        // Explosions can kill neighbours whose own Killed calls explode again. The
                        // static depth counter resets the tally only at the outermost explosion
                        // and reports the total once when the chain unwinds.
                        if (Monster.inMonsterExplosionChain == 0) {
                            Monster.numMonstersExploded = 0;
                        }
                        Monster.inMonsterExplosionChain++;

                        double damagePerMonster = SafeRead.Double(effect.Data, "damage");
                        double damageMod = effects.GetEffectValue("monster_explodes_damage_mod", 0, new EffectQueryParams(controller));
                        damagePerMonster += damageMod;
                        // Damage is a percentage of the exploding monster's max health. The radius
                        // is a percentage of the play area width.
                        damagePerMonster = damagePerMonster / 100;

                        double radiusPercent = SafeRead.Double(effect.Data, "radius");
                        radiusPercent = radiusPercent / 100;
                        List<Monster> nearbyMonsters = this.parentArea.GetMonstersInRange(this.x, this.y,
                            controller.PlayAreaRect.PlayAreaRect.width * (float)radiusPercent);
                        foreach (Monster nearbyMonster in nearbyMonsters) {
                            if (nearbyMonster != this && nearbyMonster.health > 0) {
                                // Visual only: each neighbour gets a smaller blast after a random
                                // delay of up to 0.2 s. The damage itself is applied immediately.
                                CreateExplosion(nearbyMonster.X, nearbyMonster.Y, 0.6f, 0.2f);
                                if (nearbyMonster.DamageMonster(this.monsterDef.MaxHealth * damagePerMonster, MonsterDamageType.Other)) {
                                    Monster.numMonstersExploded++;
                                }
                            }
                        }
                        CreateExplosion(this.X, this.Y);

                        Monster.inMonsterExplosionChain--;
                        if (Monster.inMonsterExplosionChain == 0 && Monster.numMonstersExploded > 0) {
                            controller.ActiveCampaignData.EventDispatcher.FireMonsterExplosionKills(Monster.numMonstersExploded);
                        }

                    }
                }
            }
            
            this.RemoveCurrentAttackTarget();

            // Spawning happens only while the area is active. The first child appears exactly here
            // and later ones up to 15 px away on each axis.
            if (monsterDef.SpawnsOnDeath != null && controller.Area.Active) {
                int spawnCount = 1;
                if (monsterDef.SpawnsOnDeath.ContainsKey("monster_id")) {
                    int monsterID = SafeRead.Int(monsterDef.SpawnsOnDeath, "monster_id");
                    if (monsterDef.SpawnsOnDeath.ContainsKey("count")) {
                        spawnCount = SafeRead.Int(monsterDef.SpawnsOnDeath, "count");
                    }
                    Dictionary<string, object> monsterProperties = null;
                    if (monsterDef.SpawnsOnDeath.ContainsKey("properties")) {
                        monsterProperties = SafeRead.DictStrObj(monsterDef.SpawnsOnDeath,
                            "properties");
                    }
                    for (int i = 0; i < spawnCount; i++) {
                        MonsterDef def = controller.ActiveCampaignData.CurrentArea.CreateMonsterDef(monsterID,
                            monsterProperties);
                        int x = (int)X;
                        int y = (int)Y;
                        if (i > 0) {
                            x += (int)(Utils.RandomDouble() * 30 - 15);
                            y += (int)(Utils.RandomDouble() * 30 - 15);
                        }
                        controller.Area.ActivateMonster(def, 0, x, y);
                    }
                }
            }

            // -1 marks the monster dead so DamageMonster's health >= 0 check rejects any further
            // hits.
            health = -1;
            active = false;
            if (OnKilled != null) {
                OnKilled(this, specialDeathGraphic, damageType);
            }
        }

        private static int inMonsterExplosionChain = 0;
        private static int numMonstersExploded = 0;
        private static ObjectPool<Drawable, string> explosionGraphics = new ObjectPool<Drawable, string>();

        /// <summary>
        /// A zero range plays the explosion at once. Otherwise it plays after a random delay within
        /// the range.
        /// </summary>
        private void CreateExplosion(float x, float y, float scale = 1, float timerRange = 0) {
            if (timerRange == 0) {
                CreateExplosionInternal(x, y, scale);
            } else {
                var timer = new Engine.Utilities.SimpleTimer((float)Engine.Utilities.Utils.RandomDouble() * timerRange, () => {
                    CreateExplosionInternal(x, y, scale);
                });
            }
        }
        private static void ExplosionCompleted(Drawable d) {
            d.RemoveFromParent();
            explosionGraphics.ReturnObject(d);
        }
        private void CreateExplosionInternal(float x, float y, float scale) {
            Drawable explosion = explosionGraphics.GetNextObject("EffectExplosion");
            explosion.X = x;
            explosion.Y = y;
            explosion.ScaleX = explosion.ScaleY = scale;
            explosion.StopAtEnd = true;
            // Pooled drawables are reused, so the handler is removed before being added to avoid
            // firing twice.
            explosion.AnimationCompleted -= ExplosionCompleted;
            explosion.AnimationCompleted += ExplosionCompleted;
            // Sorts the explosion just in front of things at the same y.
            explosion.SortInfo = new CustomSortInfo() {SortValue = y + 1};
            explosion.gotoAndPlay(1);
            controller.GameScreen.CharacterLayer.addChild(explosion);
        }

        /// <summary>
        /// One-shot. Clears only the restrictions that came from the def's Start* flags, so a
        /// permanently click-only monster stays click-only, and shows the graphic and health bar
        /// again.
        /// </summary>
        private void CancelAtStartOnlyProperties() {
            if (hasCancelableEffects) {
                hasCancelableEffects = false;
                if (cancelEffectsTimer != null) {
                    cancelEffectsTimer.Stop();
                }
                if (clickDamageOnly && monsterDef.StartClickDamageOnly) {
                    clickDamageOnly = false;
                }
                if (invisible && monsterDef.StartInvisible) {
                    invisible = false;
                    this.addChild(monsterGraphic);
                    this.addChild(healthBar);
                }
            }
        }

        private void RemoveCurrentAttackTarget() {
            if (currentAttackTarget != null) {
                currentAttackTarget.RemoveAttacker(this);
                currentAttackTarget = null;
                isInRangeOfAttackTarget = false;
            }
        }

        public bool InPushBack {
            get { return this.inTempPushback || this.inRatePushback; }
        }

        /// <summary>
        /// Ignored while entering. Walks the monster amount px along x, with up to 30 px of random
        /// vertical offset either way, at temporary speed 800. A negative amount moves it the other
        /// way.
        /// </summary>
        public void PushBack(float amount) {
            if (transitioning) {
                return;
            }
            this.inTempPushback = true;

            this.RemoveCurrentAttackTarget();

            this.SetTarget((int) (X + amount),
                (int) (Y - 30 + Utils.RandomDouble()*60), 800);
        }

        /// <summary>
        /// Matches on graphic ID, layer and exact scale. Bottom overlays are inserted at the
        /// monster graphic's child index so they draw beneath it.
        /// </summary>
        private MonsterOverlay FindOverlay(GraphicDef def, bool isBottom, float scale, bool createIfNotFound) {

            MonsterOverlay overlay = null;

            foreach (MonsterOverlay existingOverlay in this.overlayGraphics) {
                if (existingOverlay.Def.ID == def.ID &&
                    existingOverlay.IsBottom == isBottom &&
                    existingOverlay.Scale == scale) {
                    overlay = existingOverlay;
                }
            }
            if (overlay == null) {
                if (createIfNotFound) {
                    overlay = new MonsterOverlay();
                    overlay.Def = def;
                    overlay.Overlay = new Drawable(def);
                    overlay.Overlay.X = overlay.Overlay.Y = 0;
                    overlay.Overlay.MouseEnabled = false;
                    overlay.Overlay.MouseChildren = false;
                    overlay.Overlay.gotoAndPlay(0);
                    overlay.Overlay.ScaleY = overlay.Overlay.ScaleX = scale;
                    overlay.Scale = scale;
                    overlay.IsBottom = isBottom;
                    
                    if (!isBottom) {
                        this.addChild(overlay.Overlay);
                    } else {
                        this.addChildAt(overlay.Overlay, getChildIndex(monsterGraphic));
                    }
                    overlayGraphics.Add(overlay);
                }
            }
            return overlay;
        }

        /// <summary>
        /// Each call adds one reference. A matching Remove is needed for each call before the
        /// overlay disappears.
        /// </summary>
        public Drawable AddOverlayGraphic(GraphicDef def, bool isBottom = false, float scale = 1f) {
            MonsterOverlay overlay = FindOverlay(def, isBottom, scale, true);
            overlay.Count++;

            return overlay.Overlay;
        }

        /// <summary>
        /// Returns the overlay's drawable even when this call removed it, and null when no matching
        /// overlay exists.
        /// </summary>
        public Drawable RemoveOverlayGraphic(GraphicDef def, bool isBottom = false, float scale = 1f) {
            MonsterOverlay overlay = FindOverlay(def, isBottom, scale, false);
            if (overlay != null) {
                overlay.Count--;
                if (overlay.Count <= 0) {
                    RemoveOverlay(overlay);
                    overlayGraphics.Remove(overlay);
                }
                return overlay.Overlay;
            }
            return null;
        }
        private void RemoveOverlay(MonsterOverlay overlay) {
            overlay.Overlay.stop();
            this.removeChild(overlay.Overlay);
        }

        /// <summary>
        /// Projects ahead along the current path at the current speed. It does not account for
        /// pauses or for the speed change at the transition line.
        /// </summary>
        public Vector2 EstimatePositionIn(float duration) {
            if (this.movePath.Complete || !this.movePath.HasPath) {
                return new Vector2(this.x, this.y);
            }
            return this.movePath.GetPositionIn(duration * this.GetCurrentSpeed());
        }

        /// <summary>
        /// Counts active royal commands. Init resets it to zero, and Remove never drops it below
        /// zero.
        /// </summary>
        private int numRoyalCommand;
        public bool HasRoyalCommand {
            get { return numRoyalCommand > 0; }
        }
        public void AddRoyalCommand() {
            numRoyalCommand++;
        }
        public void RemoveRoyalCommand() {
            if (numRoyalCommand > 0) {
                numRoyalCommand--;
            }
        }
    }
}
