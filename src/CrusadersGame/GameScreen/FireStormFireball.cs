/*
 * A flame sprite that waits for a delay, then slides linearly from an offset point onto a target
 * monster and damages it by a percentage of its maximum health. The sequence is Start, then
 * StartFall after the timer, then FinishedFall at the end of the tween. Done also runs if the
 * target deactivates, and it detaches the listener, stops both timers, hides the sprite and raises
 * OnDone so the owner can pool the ball.
 */
using System;
using UnityEngine;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class FireStormFireball : Drawable
    {
        public Action<FireStormFireball> OnDone;

        private SimpleTimer timer = new SimpleTimer();
        private SimpleTween fallTween = new SimpleTween();

        private bool inited = false;
        private CrusadersGameController controller;
        private bool active;
        private Monster target;
        private double amount;
        private float relStartX;
        private float relStartY;
        private float progress;
        private bool shown;

        public FireStormFireball()
            : base()
        {
            LoadFromGraphicName("Doodad_Forest_Flame2", -1, -1);
        }

        public bool Inited { get { return inited;} }

        public void Init(CrusadersGameController controller)
        {
            inited = true;
            this.controller = controller;
        }

        private void Loaded(Drawable d)
        {
            this.play();
        }

        public void Start(float delay, Monster target, double amount)
        {
            // Ignores a new Start while a run is still active, so a ball already in flight is not
            // given a new target.
            if (active) return;

            active = true;
            this.amount = amount;
            this.target = target;
            target.OnDeactivate += MonsterDeactivated;
            timer.Start(delay, StartFall, false);
        }

        private void MonsterDeactivated(Monster m)
        {
            Done();
        }

        private void StartFall()
        {
            // The target may have become inactive during the delay.
            if (!target.Active)
            {
                Done();
                return;
            }

            var p = target.LocalToGlobal(new VectorD(0, 0));
            // For example, a target whose global y is 200 gets a vertical offset of -230, and the
            // horizontal offset falls between 60 and 100 for a random factor between 0 and 1.
            relStartY = (float)(-p.y - 30);
            relStartX = (float)(60 + Utils.RandomDouble()*40);
            progress = 0;

            UpdatePosition();
            // Tweens progress from 0 to 1 over 0.2 seconds plus up to 0.15 times the random
            // factor.
            fallTween.Init(UpdateFall, SimpleTween.EaseLinear, 0, 1, 0.2f + (float)Utils.RandomDouble() * 0.15f, false);
            fallTween.OnFinish = FinishedFall;
            Show();
        }

        private void FinishedFall()
        {
            if (!target.Active)
            {
                Done();
                return;
            }

            // Amount is a percentage, so amount 10 against a maximum health of 500 deals 50, or 25
            // to a boss.
            double damage = target.MonsterDef.MaxHealth * (amount / 100);
            if (target.MonsterDef.Boss) damage = damage / 2; //has 1/2 effect on boss monsters
            target.DamageMonster(damage, Monster.MonsterDamageType.Other);
            Done();
        }

        private void UpdateFall(float cVal)
        {
            progress = cVal;
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            // The target's position is read again on every update, so the ball tracks a moving
            // target and lands exactly on it at progress 1.
            this.X = target.X + relStartX * (1 - progress);
            this.Y = target.Y + relStartY * (1 - progress);
        }

        private void Show()
        {
            if (!shown)
            {
                controller.GameScreen.CharacterLayer.addChild(this);
                shown = true;
                // Plays the animation again once the graphic finishes loading; the handler is
                // removed in Hide.
                OnGraphicLoaded += Loaded;
                this.play();
            }
        }

        private void Done()
        {
            // Guards against a second call, since deactivation and the fall callbacks can both
            // reach Done.
            if (!active) return;
            active = false;
            target.OnDeactivate -= MonsterDeactivated;
            fallTween.Stop();
            timer.Stop();
            Hide();
            if (OnDone != null) OnDone(this);
        }

        public void Hide()
        {
            if (shown)
            {
                controller.GameScreen.CharacterLayer.removeChild(this);
                shown = false;
                OnGraphicLoaded -= Loaded;
                this.stop();
            }
        }


    }
}
