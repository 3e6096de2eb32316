/*
 * Periodically hits one random living, non-escort crusader for a fraction of its max health,
 * either at once or through an animation. ApplyEffects stores the controller, sets the active flag
 * and starts the timer. Each tick, DoDamageEffect stores a target slot and picks an option set. It
 * then either damages at once and restarts the timer, or hands off to a DamageEffect whose
 * OnDamage callback applies the damage and whose OnDone callback restarts the timer. RemoveEffects
 * clears the flag, so StartTimer does nothing from then on and the cycle ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;
using Engine.Core;

using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;

using CrusadersGame.Defs;
using CrusadersGame.Effects;

namespace CrusadersGame.GameChanges
{

    public class RandomCrusaderDamage :IActiveGameChange {

        /// <summary>
        /// One way to hit: the fraction of max health to remove, the visual effect string that
        /// picks the animation, and the graphic used for the falling or flying object.
        /// </summary>
        struct OptionSet {
            public double Percent;
            public string VisualEffect;
            public int GraphicId;

            /// <summary>
            /// Defaults apply to whatever keys the config leaves out. Percent is already a fraction
            /// here (0.5 is half of max health); a config's "percent" is divided by 100 in ReadFrom.
            /// </summary>
            public OptionSet(double percent = 0.5, string visualEffect = "drop", int graphicId = 1) {
                Percent = percent;
                VisualEffect = visualEffect;
                GraphicId = graphicId;
            }

            /// <summary>
            /// Only keys that are present overwrite a field, so calling this twice layers the
            /// second dictionary over the first. Example: "percent": 25 sets Percent to 0.25.
            /// </summary>
            public void ReadFrom(Dictionary<string, object> details) {
                if (details.ContainsKey("percent")) {
                    Percent = SafeRead.Double(details, "percent") / 100;
                }
                if (details.ContainsKey("effect")) {
                    VisualEffect = SafeRead.GetString(details, "effect");
                }
                if (details.ContainsKey("graphic_id")) {
                    GraphicId = SafeRead.Int(details, "graphic_id");
                }

            }

        }

        private SimpleTimer timer = new SimpleTimer();
        /// <summary>
        /// Seconds passed to the timer. The timer is restarted only after a hit and its animation
        /// finish, so the gap runs from the end of one hit to the start of the next, and hits never
        /// overlap.
        /// </summary>
        private double every;

        private List<OptionSet> options = new List<OptionSet>();

        /// <summary>
        /// When false, boss areas skip the hit but keep the timer cycling, so hits resume in the
        /// next normal area.
        /// </summary>
        private bool activeOnBossLevels = true;

        /// <summary>
        /// Checked by StartTimer, so callbacks from an animation still running after RemoveEffects
        /// do not restart the cycle.
        /// </summary>
        private bool active;
        private CrusadersGameController controller;
        /// <summary>
        /// Set by DoDamageEffect and read later by ApplyDamage, which may run after an animation
        /// delay.
        /// </summary>
        private FormationSlot target;

        /// <summary>
        /// Reads "effects" (a list of option dictionaries), the option keys "percent", "effect" and
        /// "graphic_id", plus "every" and "boss_levels".
        /// </summary>
        public RandomCrusaderDamage(Dictionary<string, object> details) {
            if (details.ContainsKey("effects")) {
                var effects = SafeRead.ListDictStrObj(details, "effects");
                foreach (var d in effects) {
                    OptionSet val = new OptionSet(percent: 0.5);
                    // Top-level keys act as shared defaults and the entry's own keys override
                    // them. Example: a top-level "percent" of 20 and an entry with only "effect":
                    // "drop" give Percent 0.2 with the drop animation.
                    val.ReadFrom(details);
                    val.ReadFrom(d);

                    options.Add(val)
                        ;
                }
            }
            else {
                OptionSet val = new OptionSet(percent: 0.5);
                val.ReadFrom(details);

                options.Add(val);
            }

            

            every = SafeRead.Double(details, "every");

            if (details.ContainsKey("boss_levels")) {
                activeOnBossLevels = SafeRead.Bool(details, "boss_levels");
            }
        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;
            active = true;
            StartTimer();
        }

        public void RemoveEffects() {
            active = false;
            timer.Stop();
        }

        /// <summary>
        /// Each early return restarts the timer, so the hazard keeps ticking when there is nothing
        /// to hit.
        /// </summary>
        private void DoDamageEffect() {
            if (controller.ActiveCampaignData.CurrentArea.AreaDef.IsBossArea && !activeOnBossLevels) {
                StartTimer();
                return;
            }

            var crusaders = controller.Formation.Slots.Where(
                (s) => s.HasHero && !s.GetHero().IsEscort && s.GetHero().Alive).ToList();

            if (crusaders.Count == 0) {
                StartTimer();
                return;
            }

            if (options.Count == 0) {
                StartTimer();
                return;
            }

            // Example: with three candidates, a roll of 0.7 gives Floor(2.1), so candidates[2] is
            // chosen.
            int slotIndex = (int)Math.Floor(Utils.RandomDouble() * crusaders.Count);

            target = crusaders[slotIndex];

            DamageEffect effect = null;
            var option = options[(int)Math.Floor(Utils.RandomDouble() * options.Count)];
            // The visual string is "name" or "name,arg". For example, "from_slot,3" shoots from
            // formation slot 3. Any other name gets no animation.
            var optionSplit = option.VisualEffect.Split(',');

            switch (optionSplit[0]) {
                case "drop":
                    effect = new DropEffect();
                    break;
                case "from_slot":
                    effect = new ShootFromSlotEffect(int.Parse(optionSplit[1]));
                    break;
            }

            // With no animation, the damage lands at once and the timer restarts immediately.
            if (effect == null) {
                ApplyDamage(option);
                StartTimer();
            }
            else {
                // The damage lands partway through the animation, and the timer restarts only once
                // the animation has fully cleaned up.
                effect.OnDamage = ApplyDamage;
                effect.OnDone = EffectDone;
                effect.Go(controller, target, option);
            }
        }

        /// <summary>
        /// Rechecks the target, because during an animation the hero may have died or left the
        /// slot. Example: 1000 max health at Percent 0.5 removes 500.
        /// </summary>
        private void ApplyDamage(OptionSet option) {
            if (target.HasHero && !target.GetHero().IsEscort && target.GetHero().Alive) {
                target.GetHero().ChangeHealthBy(-target.GetHero().MaxHealth * option.Percent, true);
            }
        }

        private void EffectDone() {
            StartTimer();
        }
        
        private void StartTimer() {
            if (!active) {
                return;
            }

            timer.Start((float)every, DoDamageEffect);
        }

        /// <summary>
        /// Base for hit animations. Go stores the context; each subclass invokes OnDamage to apply
        /// the hit and OnDone when its visuals are gone.
        /// </summary>
        private abstract class DamageEffect {

            protected FormationSlot target;
            protected OptionSet option;
            protected CrusadersGameController controller;

            public System.Action<OptionSet> OnDamage;
            public System.Action OnDone;

            public virtual void Go(CrusadersGameController controller, FormationSlot target, OptionSet option) {
                this.controller = controller;
                this.target = target;
                this.option = option;
            }

        }

        /// <summary>
        /// Flies the graphic in a straight line from a given slot's center to the target's center
        /// over 0.2 seconds.
        /// </summary>
        private class ShootFromSlotEffect : DamageEffect {

            private SimpleTween shootTween = new SimpleTween();

            private int slotId;
            private Drawable projectile;

            private float startX;
            private float startY;

            public ShootFromSlotEffect(int slotId) {
                this.slotId = slotId;
            }

            public override void Go(CrusadersGameController controller, FormationSlot target, OptionSet option) {
                base.Go(controller, target, option);

                // The start is the slot's own position, not a hero's. slotId is used directly as
                // an index into Formation.Slots.
                startX = controller.Formation.Slots[slotId].X + FormationSlot.CenterOffsetX;
                startY = controller.Formation.Slots[slotId].Y + FormationSlot.CenterOffsetY;

                projectile = new Drawable(option.GraphicId);
                controller.GameScreen.CharacterLayer.addChild(projectile);

                // Places the projectile at the start before the first tween frame, so it is never
                // drawn at the origin.
                UpdateProjectile(0);

                shootTween.Stop();

                // The tween drives val from 0 to 1 over 0.2 seconds, and each step calls
                // UpdateProjectile.
                shootTween.Init(UpdateProjectile, SimpleTween.EaseLinear, 0, 1, 0.2f);

                shootTween.OnFinish = FinishedTween;
            }

            private void UpdateProjectile(float val) {

                // Linear interpolation between the two centers. At val 0.5 the projectile sits
                // halfway.
                projectile.X = startX * (1 - val) + (target.X + FormationSlot.CenterOffsetX) * val;
                projectile.Y = startY * (1 - val) + (target.Y + FormationSlot.CenterOffsetY) * val;

                // Mirrors the sprite when it flies leftwards. The ScaleX > 0 check keeps it from
                // flipping back on every frame.
                if (startX > target.X + FormationSlot.CenterOffsetX && projectile.ScaleX > 0) {
                    projectile.ScaleX *= -1;
                }

                if (startX < target.X + FormationSlot.CenterOffsetX && projectile.ScaleX < 0) {
                    projectile.ScaleX *= 1;
                }
            }

            /// <summary>
            /// On arrival the projectile is replaced by a smoke puff. Damage is applied right away,
            /// without waiting for the puff to finish.
            /// </summary>
            private void FinishedTween() {
                projectile.RemoveFromParent();

                var hitEffect = new Drawable("EffectSmoke");
                hitEffect.StopAtEnd = true;

                hitEffect.AnimationCompleted += HitEffectComplete;

                hitEffect.gotoAndPlay(1);

                hitEffect.X = target.X + FormationSlot.CenterOffsetX;
                hitEffect.Y = target.Y + FormationSlot.CenterOffsetY + 1;

                controller.GameScreen.CharacterLayer.addChild(hitEffect);

                OnDamage?.Invoke(option);
            }

            /// <summary>
            /// OnDone waits for the smoke animation, so the next timer cycle starts only after it
            /// has cleared.
            /// </summary>
            private void HitEffectComplete(Drawable hitEffect) {
                hitEffect.RemoveFromParent();

                OnDone?.Invoke();
            }
        }

        /// <summary>
        /// Drops the graphic from above onto the target, bounces it twice with a smoke puff at each
        /// landing, holds it, then fades it out.
        /// </summary>
        private class DropEffect : DamageEffect {

            /// <summary>
            /// With these constants the motion lasts 0.8 + 0.6 × 2 = 2.0 seconds and produces three
            /// landings.
            /// </summary>
            static readonly float StartY = -50;
            static readonly int Bounces = 2;
            static readonly float DropTime = 0.8f;
            static readonly float BounceTime = 0.6f;
            static readonly float BounceAmount = 0.5f;

            private SimpleTimer waitTimer = new SimpleTimer();
            private SimpleTween fadeTween = new SimpleTween();

            private Drawable drop;

            private float currentTime;
            private float totalTime;

            /// <summary>
            /// Completion flags. Update reports OnDone only when all three puffs have finished and
            /// the fade is done.
            /// </summary>
            bool calledDamage;
            int numExplosionsStarted;
            int numExplosionsDone;

            bool fadeFinished;

            public override void Go(CrusadersGameController controller, FormationSlot target, OptionSet option) {
                base.Go(controller, target, option);

                // Update runs every frame from here until the final check in Update unregisters
                // it.
                EnterFrameManager.Instance.Add(this, Update);

                drop = new Drawable(option.GraphicId);
                controller.GameScreen.CharacterLayer.addChild(drop);
                // Sort value just past the target's center, so the drop draws in front of the hero
                // it lands on.
                drop.SortInfo = new CustomSortInfo() { SortValue = target.Y + FormationSlot.CenterOffsetY + 1 };

                drop.X = target.X + FormationSlot.CenterOffsetX;
                drop.Y = StartY;

                totalTime = DropTime + BounceTime * Bounces;
                currentTime = 0;
            }

            private void Update(float timeElapsed) {

                if (currentTime < totalTime) {
                    // Clamping with Math.Min makes the equality test exact, and it holds only
                    // once, because the outer check fails afterwards. That starts the one-second
                    // wait before the fade.
                    currentTime = Math.Min(totalTime, currentTime + timeElapsed);

                    if (currentTime == totalTime) {
                        waitTimer.Start(1.0f, WaitFinished);
                    }
                }

                if (currentTime >= DropTime) {
                    // Landing count: the first landing is at 0.8 s, then one more per BounceTime.
                    // Example: at 1.5 s, Floor(0.7 / 0.6) + 1 = 2. At the end the count is forced
                    // to 3, whatever rounding the division gives.
                    int curBounce = (int)Math.Floor((currentTime - DropTime) / BounceTime) + 1;
                    if (currentTime >= totalTime) {
                        curBounce = Bounces + 1;
                    }

                    // A loop rather than an if, so a long frame that skips past several landings
                    // still starts a puff for each one.
                    while (numExplosionsStarted < curBounce) {
                        numExplosionsStarted++;

                        var explosion = new Drawable("EffectSmoke");
                        explosion.StopAtEnd = true;

                        explosion.AnimationCompleted += ExplosionComplete;

                        explosion.gotoAndPlay(1);

                        explosion.X = target.X + FormationSlot.CenterOffsetX;
                        explosion.Y = target.Y + FormationSlot.CenterOffsetY + 1;

                        controller.GameScreen.CharacterLayer.addChild(explosion);
                    }
                }

                // Damage lands once, at the end of the first bounce (0.8 + 0.6 = 1.4 s).
                if (!calledDamage && currentTime >= DropTime + BounceTime) {
                    OnDamage?.Invoke(option);
                    calledDamage = true;
                }

                // t is 0 at StartY and 1 on the target's center. Bounces lift it below 1.
                float t = GetDropT(currentTime);

                drop.Y = StartY * (1 - t) + (target.Y + FormationSlot.CenterOffsetY) * t;
                
                if (numExplosionsStarted == Bounces + 1 && numExplosionsDone == numExplosionsStarted && fadeFinished) {
                    EnterFrameManager.Instance.Remove(this);
                    OnDone?.Invoke();
                }
            }

            private void ExplosionComplete(Drawable explosion) {
                explosion.RemoveFromParent();
                numExplosionsDone++;
            }

            /// <summary>
            /// A quadratic fall over DropTime, then bounces that rise with ease-out and fall with
            /// ease-in, each half lasting half a BounceTime. The bounce height is 0.5 × 0.65^n, so
            /// 0.5 and then 0.325. Example: at 1.1 s (the peak of the first bounce) it returns 1 −
            /// 0.5 = 0.5.
            /// </summary>
            private float GetDropT(float t) {
                if (t < DropTime) {
                    return SimpleTween.QuadEaseIn(t, 0, 1, DropTime);
                }
                t -= DropTime;

                int bounce = (int)Math.Floor(t / BounceTime);

                float bounceAmt = BounceAmount * (float)Math.Pow(0.65, bounce);

                t = (t - BounceTime * bounce) / BounceTime;

                if (t < 0.5f) {
                    return SimpleTween.QuadEaseOut(t, 1, -bounceAmt, 0.5f);
                }
                t -= 0.5f;
                return SimpleTween.QuadEaseIn(t, 1 - bounceAmt, bounceAmt, 0.5f);
            }

            /// <summary>
            /// Fades alpha from 1 to 0 over one second. FadeFinished removes the drop and sets the
            /// last flag Update needs.
            /// </summary>
            private void WaitFinished() {
                fadeTween.OnFinish = FadeFinished;
                fadeTween.Init(UpdateFade, SimpleTween.EaseLinear, 1, 0, 1);
            }

            private void UpdateFade(float val) {
                drop.Alpha = val;
            }

            private void FadeFinished() {
                drop.RemoveFromParent();
                fadeFinished = true;
            }
        }

        


    }


}
