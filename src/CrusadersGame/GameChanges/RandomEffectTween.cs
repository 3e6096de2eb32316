/*
 * Keeps one effect whose amount drifts between random values. ApplyEffects puts a starting amount
 * into the "$(amount)" placeholder, adds the effect to campaign data and enters a loop.
 * TweenFinished waits a random hold time, then StartTween moves the amount from its current value
 * to a new random target over a random duration, and finishing repeats. HandleAreaChanged resets
 * the amount and restarts the loop; RemoveEffects stops both timers and removes the effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;

using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;

using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityEngine;

namespace CrusadersGame.GameChanges {
    
    public class RandomEffectTween : IManualActiveGameChange, IEffectSource {

        /// <summary>
        /// Minimum gap between unforced writes of the amount, in the units Utils.GetTimer returns.
        /// </summary>
        public static readonly long UpdateEvery = 600;

        private SimpleTween tween = new SimpleTween();
        private SimpleTimer holdTimer = new SimpleTimer();

        /// <summary>
        /// Each range is read as (First, Second), and GetRandomRangeValue picks uniformly between
        /// the two.
        /// </summary>
        private Pair<double, double> tweenRange;
        private Pair<double, double> tweenTimeRange;
        private Pair<double, double> holdTimeRange;
        private SimpleTween.TweenFunction tweenFunc = SimpleTween.EaseLinear;
        private string effectString;

        /// <summary>
        /// When set, each apply and each area change starts from this amount rather than a random
        /// one.
        /// </summary>
        private double? tweenStartValue;

        private Effect effect;

        private CrusadersGameController controller;
        /// <summary>
        /// Whether the DPS text resized dynamically before the tween switched that off.
        /// RestoreSizing switches it back on only in that case.
        /// </summary>
        private bool oldDynamicResizing;

        private long lastUpdate;
        private float lastValue;

        public RandomEffectTween(Dictionary<string, object> details) {
            tweenRange = SafeRead.DoubleRange(details, "tween");
            tweenTimeRange = SafeRead.DoubleRange(details, "tween_time", 5);
            holdTimeRange = SafeRead.DoubleRange(details, "tween_hold");
            
            effectString = SafeRead.GetString(details, "effect_string");

            if (details.ContainsKey("tween_start_value")) {
                tweenStartValue = SafeRead.Double(details, "tween_start_value");
            }
            else {
                tweenStartValue = null;
            }

            string funcName = SafeRead.GetString(details, "tween_func");
            switch (funcName) {
                case "quad_ease_in":
                    tweenFunc = SimpleTween.QuadEaseIn;
                    break;
                case "quad_ease_out":
                    tweenFunc = SimpleTween.QuadEaseOut;
                    break;
                case "quad_ease_in_out":
                    tweenFunc = SimpleTween.QuadEaseInOut;
                    break;
                case "none":
                    tweenFunc = SimpleTween.EaseLinear;
                    break;
                default:
                    tweenFunc = SimpleTween.EaseLinear;
                    break;
            }

        }

        public void ApplyEffects(CrusadersGameController controller) {
            this.controller = controller;

            float amount = tweenStartValue == null ? GetRandomRangeValue(tweenRange) : (float)tweenStartValue.Value;

            // Every "$(amount)" becomes the float's default string form, for example "12.5".
            string formattedEffectString = effectString.Replace("$(amount)", string.Empty + amount);
            effect = new Effect(this, formattedEffectString, null);

            controller.ActiveCampaignData.AddEffect(effect, controller.ActiveCampaignData);

            // The effect is already added, so this forced write stores the amount and refreshes
            // the displayed values.
            UpdateEffect(amount, true);

            TweenFinished();
        }

        private void StartTween() {
            // Dynamic resizing on the DPS text stays off while the value is moving. It is restored
            // when the tween ends or the change is removed.
            oldDynamicResizing = controller.GameScreen.UIController.TopBar.DPSDisplay.DPSText.DynamicResizing;
            controller.GameScreen.UIController.TopBar.DPSDisplay.DPSText.DisableDynamicResizing();

            tween.Stop();
            // Starts from effect.Amount, the last value actually written, which may lag lastValue
            // because of throttling.
            tween.Init(UpdateEffect, tweenFunc, (float)effect.Amount, GetRandomRangeValue(tweenRange), GetRandomRangeValue(tweenTimeRange));
            tween.OnFinish = TweenFinished;
        }

        private void TweenFinished() {
            // A forced write, so the tween's final value lands even if the last frame was
            // throttled.
            UpdateEffect();

            RestoreSizing();

            float holdTime = GetRandomRangeValue(holdTimeRange);

            // A hold of zero or less starts the next tween at once.
            if (holdTime > 0) {
                holdTimer.Start(holdTime, StartTween);
            }
            else {
                StartTween();
            }
        }

        private void RestoreSizing() {
            if (oldDynamicResizing) {
                controller.GameScreen.UIController.TopBar.DPSDisplay.DPSText.EnableDynamicResizing(
                    controller.GameScreen.UIController.TopBar.DPSDisplay.DPSText.MaxWidth,
                    controller.GameScreen.UIController.TopBar.DPSDisplay.DPSText.SmallerFont);
            }
        }

        private void UpdateEffect() {
            UpdateEffect(lastValue, true);
        }
        
        private void UpdateEffect(float val) {
            UpdateEffect(val, false);
        }

        /// <summary>
        /// val is always stored in lastValue, so a later forced call can write it. It is pushed to
        /// the effect only when forced or when more than UpdateEvery has passed. Example: with
        /// lastUpdate at 1000, a call at 1500 is skipped and a call at 1601 writes.
        /// </summary>
        private void UpdateEffect(float val, bool force) {
            lastValue = val;

            long curTimer = Utils.GetTimer();

            if (force || (lastUpdate + UpdateEvery < curTimer)) {

                lastUpdate = curTimer;

                if (effect != null) {
                    effect.Amount = val;
                    controller.ActiveCampaignData.DisplayValuesUpdated();
                }
            }
        }

        private float GetRandomRangeValue(Pair<double, double> range) {
            // Example: for the range (2, 6) and a roll of 0.25, the result is 3.
            return (float)(range.First + Utils.RandomDouble() * (range.Second - range.First));
        }

        public void RemoveEffects() {
            tween.Stop();
            holdTimer.Stop();

            RestoreSizing();

            if (effect != null) {
                controller.ActiveCampaignData.RemoveEffect(effect);
                effect = null;
            }
        }

        /// <summary>
        /// A new area resets the amount to the start value (or a fresh random one) and restarts the
        /// hold-then-tween loop from scratch.
        /// </summary>
        public void HandleAreaChanged(int areaLevel) {
            tween.Stop();
            holdTimer.Stop();

            RestoreSizing();

            UpdateEffect(tweenStartValue == null ? GetRandomRangeValue(tweenRange) : (float)tweenStartValue.Value, true);

            TweenFinished();
        }
    }
}
