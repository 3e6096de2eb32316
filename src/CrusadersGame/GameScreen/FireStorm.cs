/*
 * Sends one pooled fireball at each target monster, each after a random delay of up to 0.4 times
 * the random factor, and raises OnDone once they have all reported back. A CountWaiter tracks the
 * outstanding fireballs: Wait is called once per fireball, WaitDone once per finished fireball,
 * and Go only after every fireball has been started.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class FireStorm
    {
        /// <summary>
        /// Static, so all FireStorm instances share one pool; FireballDone returns each finished
        /// ball here for reuse.
        /// </summary>
        private static ObjectPool<FireStormFireball> fireballs = new ObjectPool<FireStormFireball>();

        public Action<FireStorm> OnDone;

        private List<Monster> targets;
        private double amount;

        private CountWaiter waiter = new CountWaiter(CountWaiter.CountWaiterMode.WaitForGo);
        public FireStorm()
        {
        }

        public void Init(CrusadersGameController controller, List<Monster> targets, double amount)
        {
            this.targets = targets;
            this.amount = amount;

            waiter.Init(Done);
            
            foreach (var monster in targets)
            {
                waiter.Wait();
                var fireball = GetFireball(controller);
                fireball.OnDone = FireballDone;
                // Scaling the random factor by 0.4 staggers the impacts so the fireballs do not
                // all land together.
                fireball.Start(((float)Utils.RandomDouble()) * 0.4f, monster, amount);
            }

            waiter.Go();
        }

        private void FireballDone(FireStormFireball fireball)
        {
            fireballs.ReturnObject(fireball);
            waiter.WaitDone();
        }

        private void Done()
        {
            if (OnDone != null) OnDone(this);
        }

        private static FireStormFireball GetFireball(CrusadersGameController controller)
        {
            var ball = fireballs.GetNextObject();
            // A reused ball keeps the controller from its first Init, because Init runs only once
            // per ball.
            if (!ball.Inited)
            {
                ball.Init(controller);
            }
            return ball;
        }
    }
}
