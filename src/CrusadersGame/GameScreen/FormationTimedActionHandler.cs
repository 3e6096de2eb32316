/*
 * Runs formation actions on timers grouped by time value. Every action added with the same time
 * shares one slot, and that slot's list is kept sorted by Priority. When a slot's timer fires, the
 * handler executes the slot's active actions with the stored controller and drops any action that
 * is inactive afterwards. A slot that has run out of actions retires itself. Clear stops every
 * slot's timer and forgets all slots.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Actions;

namespace CrusadersGame.GameScreen
{
    public abstract class FormationTimedAction : GameAction
    {
        public int Priority { get; internal set; }
        public bool Active { get; set; }

        public abstract bool Execute(CrusadersGameController controller);
    }

    public class FormationTimedActionHandler
    {
        /// <summary>
        /// One slot per distinct time value. The timer callback passes this slot back to the owning
        /// handler so it knows which action list to run.
        /// </summary>
        private class SlotTimer
        {
            public float Time;
            public SimpleTimer Timer;
            public List<FormationTimedAction> Actions = new List<FormationTimedAction>();

            public SlotTimer(float time, FormationTimedActionHandler owner)
            {
                this.Time = time;
                Timer = new SimpleTimer(time, delegate ()
                {
                    owner.TimerCallback(this);
                }, true);
            }
        }

        private CrusadersGameController controller;
        Dictionary<float, SlotTimer> timers = new Dictionary<float, SlotTimer>();

        public FormationTimedActionHandler(CrusadersGameController controller)
        {
            this.controller = controller;
        }

        public void AddAction(float time, FormationTimedAction action)
        {
            if (!timers.ContainsKey(time))
            {
                timers.Add(time, new SlotTimer(time, this));
            }
            timers[time].Actions.Add(action);
            // The list is resorted on every add so lower Priority values run first. For priorities
            // 1 and 3 the comparer returns -2, which puts the priority-1 action ahead.
            timers[time].Actions.Sort(delegate (FormationTimedAction a, FormationTimedAction b)
            {
                return a.Priority - b.Priority;
            });
        }

        void TimerCallback(SlotTimer timer)
        {
            // A slot whose actions have all been removed stops its timer and leaves the
            // dictionary. A later AddAction with the same time then builds a fresh slot.
            if (timer.Actions.Count == 0)
            {
                timer.Timer.Stop();
                timers.Remove(timer.Time);
            }
            else
            {
                for (int i = 0; i < timer.Actions.Count; i++)
                {
                    if (timer.Actions[i].Active)
                    {
                        timer.Actions[i].Execute(controller);
                    }
                    // This check runs after Execute, so an action that deactivates itself while
                    // running is dropped in the same pass. The i-- keeps the loop on the element
                    // that shifted into the removed index.
                    if (!timer.Actions[i].Active)
                    {
                        timer.Actions.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        public void Clear()
        {
            foreach (SlotTimer timer in timers.Values)
            {
                timer.Timer.Stop();
            }
            timers.Clear();
        }
    }
}
