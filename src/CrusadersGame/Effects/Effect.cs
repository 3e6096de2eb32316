/*
 * Holds one game effect applied to an owner: the constructor parses an effect string and extra
 * data into an EffectDef, a data dictionary and a base amount, and `SetController` then supplies
 * the controller and campaign that later calls read. `Added` wires the effect into the game
 * according to its key and amount function: it subscribes to campaign, slot and hero events,
 * schedules timed heal or damage actions, creates active effect handlers and companion effects,
 * and starts a time limit. `Removed` undoes that wiring and then fires `OnRemoved` once.
 * `GetComputedAmount` turns the base amount into a final value through the def's calculator, any
 * extra functions, the bonus and a cross-hero multiplier. `GetEffectValue` folds that value into
 * an input by combine mode and stack count, and the event handlers call `AmountUpdated` so that
 * owners and timed actions see new amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.FormationAbilities;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using Engine.Utilities;

namespace CrusadersGame.Effects
{
	//--------------------------------------------------

	public class Effect
	{
        /// <summary>
        /// Starts as TimeAdd, but the constructor overwrites it from the def; `CanAddStackTime` and
        /// `AddStackingTime` compare it between two effects, and None on either side turns stacking
        /// off.
        /// </summary>
        public EffectDef.EffectTimeStacking TimeStackType = EffectDef.EffectTimeStacking.TimeAdd;


		/// <summary>
		/// Several branches of `Added` act only when this resolves to a FormationSlot or a Hero,
		/// and `AllowForQuery` and `GetComputedAmount` read it as well.
		/// </summary>
		protected IEffectOwner target; //can be set when Effect doesn't have a collection (like in buffs)
		protected IEffectSource source;
		/// <summary>
		/// When true, `AllowForQuery` runs its dead, benched, upgrade-level and blocked checks
		/// against the source hero, or against the target hero when the source is not one.
		/// </summary>
		bool owned = true;

		/// <summary>
		/// Set once in the constructor from the parsed effect string; it supplies the key, amount
		/// calculator, bonus rules and stacking mode.
		/// </summary>
		EffectDef def;

		/// <summary>
		/// Owners that hold this effect: `AmountUpdated` notifies each one, `GetComputedAmount`
		/// uses the first as its default collection, and `Removed` empties the list.
		/// </summary>
		protected List<IEffectOwner> collections = new List<IEffectOwner>();

		/// <summary>
		/// Copied from `def.EffectKey` and compared against string literals throughout `Added`,
		/// `Removed`, `AllowForQuery` and `GetComputedAmount`.
		/// </summary>
		protected string key = string.Empty;
		/// <summary>
		/// Stack count: `GetEffectValue` multiplies additive amounts by it and raises
		/// multiplicative factors to its power, so the default of 1 means a single copy.
		/// </summary>
		protected int count = 1;
		/// <summary>
		/// The constructor sets it when the def asks for it;
		/// `UseComputedAmountForActiveDescription` is also true once any additional calculation is
		/// registered.
		/// </summary>
		public bool ForceUseComptedAmountForActiveDescription = false;
		/// <summary>
		/// Stays "NONE" only when the source is null and the data gives no effect_pool_name.
		/// </summary>
		private string poolName = "NONE";
		/// <summary>
		/// Created on first use; the functions run in insertion order after a BeforeBonus
		/// calculator and before the bonus is applied.
		/// </summary>
		List<AmountFunction> additionalCalculation;

		public IEffectSourceWithBubble BubbleSource;
		public bool ForceShowBonus = false;

		/// <summary>
		/// Evaluated on the first `Added` against `CurrentRules.DisabledEffects` and never
		/// rechecked afterwards; while the result is true, `AllowForQuery` rejects every query.
		/// </summary>
		bool blockedByGameChangeChecked;
		bool blockedByGameChange;

		/// <summary>
		/// Filled from the constructor's additional data and then by the effect string parser;
		/// `Added` reads keys such as for_time, time, id and interval from it.
		/// </summary>
		protected Dictionary<string, object> data = new Dictionary<string, object> ();
		/// <summary>
		/// When false, the Bonus and AdditiveBonus setters ignore writes, so the bonus stays 1 and
		/// the additive bonus stays 0.
		/// </summary>
		bool canBuffAmount = true;

		/// <summary>
		/// A multiplier applied in `GetComputedAmount` unless the def computes bonuses by hand; the
		/// default of 1 leaves the amount unchanged.
		/// </summary>
		protected double bonus = 1;



        /// <summary>
        /// Null until `SetController` runs, and dereferenced without a check by most event
        /// handlers, `Added` and `Removed`.
        /// </summary>
        protected CrusadersGame.GameScreen.ActiveCampaignData activeCampaign;
        protected CrusadersGame.GameScreen.CrusadersGameController controller; //optional
		/// <summary>
		/// Base value, taken from data "amount" (0 when that key is absent) and later replaced by
		/// leveling or by the amount tween.
		/// </summary>
		protected double amount = 0;
		private Engine.Utilities.MultiTween amountTween;
		/// <summary>
		/// Lower and upper bounds, in seconds, of the random delay before the tween restarts; null
		/// means the tween is never restarted.
		/// </summary>
		RefPair<double, double> amountTweenResetRange;
		private Engine.Utilities.SimpleTimer amountTweenResetTimer;
		/// <summary>
		/// Added after multiplying by bonus: an amount of 10 with a bonus of 2 and an additive
		/// bonus of 5 gives 10 * 2 + 5 = 25.
		/// </summary>
		protected double additiveBonus = 0;
		/// <summary>
		/// Heal and damage actions registered with the formation; `AmountUpdated` refreshes their
		/// percent and `Removed` deactivates them.
		/// </summary>
		protected List<FormationTimedAction> timerActions;
		/// <summary>
		/// Runs `TimeUp` when the for_time duration ends; `Removed` stops it and sets it to null.
		/// </summary>
		private Engine.Utilities.SimpleTimer timeLimit;
		/// <summary>
		/// Companion effect added to the source hero for the absorb_and_buff_dps_percent and
		/// transfer_dps keys; `SetBonus` keeps its Bonus equal to this effect's bonus.
		/// </summary>
		Effect matchingEffect;

		/// <summary>
		/// Null when no leveling was given or when its Info was null; when set, one data parameter
		/// follows the LevelSource's level.
		/// </summary>
		EffectLevelingParam? levelingParam;

		/// <summary>
		/// Handlers created by this effect itself rather than by a persistent source; `Removed`
		/// calls Remove on each one and then clears the list.
		/// </summary>
		protected List<ActiveEffectHandler> localActiveEffectHandlers = new List<ActiveEffectHandler>();
		/// <summary>
		/// True from the end of `Added` until `Removed`; `UpdateSource` throws while it is true.
		/// </summary>
		bool isEffectAdded;

        /// <summary>
        /// Slots that had `AttackersChanged` subscribed to them, kept so that `Removed` can
        /// unsubscribe each one.
        /// </summary>
        List<FormationSlot> slotAttackListeners = null;

        //--------------------------------------------------




		public Effect(IEffectSource source, string effectString=null, Dictionary<string, object> additionalData = null, EffectLevelingParam? levelingParam = null,
			string[] blockedRandomEffects = null)
		{
			this.source = source;
			// A leveling param without Info is treated as no param, so the later null checks on
			// levelingParam cover both cases.
			if (levelingParam != null) {
				if (levelingParam.Value.Info == null) {
					levelingParam = null;
				}
			}
			this.levelingParam = levelingParam;

			// Pool name order: the name of a SimpleEffectSource, then the formation ability's pool
			// name, then the source's runtime type name; an effect_pool_name entry in
			// additionalData overrides all of them.
			if (source != null)
			{
				if (source is SimpleEffectSource)
				{
					poolName = ((SimpleEffectSource)source).Name;
				}
				else
				{
					FormationAbility ability = CrusadersObjects.GetThisAs<FormationAbility>(source);
					if (ability != null && ability.Def.EffectsPoolName != null)
					{
						poolName = ability.Def.EffectsPoolName;
					}
					else
					{
						poolName = source.GetType().Name;
					}
				}
			}
			if (additionalData != null && additionalData.ContainsKey("effect_pool_name"))
			{
				poolName = Engine.Utilities.SafeRead.GetString(additionalData, "effect_pool_name");
			}

			// Copying the extra data in before parsing lets the parser read these entries and add
			// the string's own parameters to the same dictionary.
			data.SetFrom(additionalData);
			string prefix = null;
			if (levelingParam != null)
			{
				// The leveling ReplacementKey is handed to the parser as a prefix.
				prefix = levelingParam.Value.Info.ReplacementKey;
			}

			EffectDef.EffectStringInfo info = EffectDef.ProcessEffectStringAndData (effectString, data, true, string.Empty, false, prefix, blockedRandomEffects);
			def = info.EffectDef;
            key = def.EffectKey;
            // Effects whose def always uses the computed amount get the force flag set here, so
            // descriptions show computed values.
            if (def.AlwaysUseComputedAmountInDescriptions) {
                ForceUseComptedAmountForActiveDescription = true;
            }

			// Copies the def's stacking mode into the public field so it can be changed per
			// instance.
			SetupInstancedPropertiesFromEffectDef ();

			amount = !data.ContainsKey ("amount") ? 0 : Engine.Utilities.SafeRead.Double (data, "amount");
			// Only an explicit can_buff_amount entry can turn buffing off; without it, bonuses
			// apply.
			if (data != null && data.ContainsKey ("can_buff_amount")) {
				canBuffAmount = Engine.Utilities.SafeRead.Bool (data, "can_buff_amount");
			}

			// Passing false keeps `UpdateLeveledParam` away from `activeCampaign`, which is still
			// null because `SetController` has not run yet.
			if (levelingParam != null)
			{
				UpdateLeveledParam(false);
			}

		}




		//--------------------------------------------------
		public IEffectOwner Target
		{
			get { return target; }
			set { target = value; }
		}



		//--------------------------------------------------
		public string PoolName
		{
			get { return poolName; }
			set { poolName = value; }
		}
		//--------------------------------------------------
		public IEffectSource Source { get { return source; } }

        /// <summary>
        /// The source may change only before `Added` or after `Removed`, because `Added` and the
        /// handlers it creates capture the source.
        /// </summary>
        public void UpdateSource(IEffectSource source) {
            if (isEffectAdded) {
                throw new Exception("Don't change the effect Source while the effect is active, please!");
            }
            this.source = source;
        }

		//--------------------------------------------------
		public List<IEffectOwner> Collections { get { return collections; } }

		//--------------------------------------------------
		public EffectDef Def { get { return def; } }


		//--------------------------------------------------
		public void AddAdditionalCalculation(AmountFunction calculation)
		{
			// Duplicates are allowed; List.Remove in `RemoveAdditionalCalculation` removes only
			// the first matching entry, and removing from a list that was never created does
			// nothing.
			if (additionalCalculation == null)
			{
				additionalCalculation = new List<AmountFunction>();
			}
			additionalCalculation.Add(calculation);
		}

		//--------------------------------------------------
		public void RemoveAdditionalCalculation(AmountFunction calculation)
		{
			if (additionalCalculation == null)
			{
				return;
			}
			additionalCalculation.Remove(calculation);
		}

		//--------------------------------------------------
		public bool UseComputedAmountForActiveDescription
		{
			// True as soon as one additional calculation exists, because the stored amount then no
			// longer matches what queries return.
			get { return ForceUseComptedAmountForActiveDescription || (additionalCalculation != null && additionalCalculation.Count > 0); }
		}

		//--------------------------------------------------
		public bool Owned { get { return owned; } set { owned = value; } }

		//--------------------------------------------------
		public void SetController(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			// Must run before `Added`, `Removed` or any amount query, since all of them read
			// controller or activeCampaign.
			this.controller = controller;
			activeCampaign = controller.ActiveCampaignData;
		}
		//--------------------------------------------------
		public string Key { get { return key; } }
		//--------------------------------------------------
		public double Amount
		{
			get
			{
				return amount;
			}
			set
			{
				// Setting through the property always fires `AmountUpdated`; use `SetAmount` with
				// false to store the value quietly.
				SetAmount(value, true);
			}
		}

		//--------------------------------------------------
		public void SetAmount(double amount, bool withEvent)
		{
			this.amount = amount;
			if (withEvent)
			{
				AmountUpdated();
			}
		}

		//--------------------------------------------------
		public void SetAmountTween(List<Dictionary<string, object>> amountTweens, bool repeat, Engine.Utilities.RefPair<double, double> resetRange)
		{
			// The tween is created once, so Loop keeps the repeat value of the first call; later
			// calls reuse it with new segments.
			if (amountTween == null)
			{
				amountTween = new Engine.Utilities.MultiTween(null, AmountTweenUpdate);
				amountTween.Loop = repeat;
			}
			// Old segments are dropped; each dictionary adds one linear segment from "from" to
			// "to" over "time" seconds.
			amountTween.Clear();
			foreach (Dictionary<string, object> amountProperties in amountTweens)
			{
				amountTween.AddSimpleTween(Engine.Utilities.SimpleTween.TweenType.EaseLinear, 
				                           (float)Engine.Utilities.SafeRead.Double(amountProperties, "from"),
				                           (float)Engine.Utilities.SafeRead.Double(amountProperties, "to"),
				                           (float)Engine.Utilities.SafeRead.Double(amountProperties, "time"),
				                           false);
			}
			amountTween.Start();
			// Pushes the starting value at once, so the amount matches the tween before its first
			// update.
			AmountTweenUpdate(amountTween.TweenValue);

			amountTweenResetRange = resetRange;
			// A non-null range schedules periodic restarts of the tween from its first segment.
			if (amountTweenResetRange != null)
			{
				SetAmountTweenResetTimer();
			}
		}

		//--------------------------------------------------
		void SetAmountTweenResetTimer()
		{
			if (amountTweenResetTimer == null){
				amountTweenResetTimer = new Engine.Utilities.SimpleTimer();
			}

			double first = amountTweenResetRange.First;
			double second = amountTweenResetRange.Second;
			// Picks a delay inside the range: for a range of (5, 10) and a random factor of 0.4,
			// the delay is 5 + 0.4 * 5 = 7 seconds.
			double secondsUntilReset = first + Engine.Utilities.Utils.RandomDouble() * (second - first);

			// `ResetAmountTween` arms this timer again on every reset, each time with a new random
			// delay.
			amountTweenResetTimer.Start((float)secondsUntilReset, ResetAmountTween, false);
		}

		//--------------------------------------------------
		void ResetAmountTween()
		{
			// Restarts the tween from the beginning and forces an update so the amount snaps back
			// to the start value, then schedules the next reset.
			if (amountTween != null)
			{
				amountTween.Stop();
				amountTween.OnUpdate = AmountTweenUpdate;
				amountTween.Start();
				amountTween.ForceUpdateCall();

				if (amountTweenResetRange != null)
				{
					SetAmountTweenResetTimer();
				}

				activeCampaign.DisplayValuesUpdated(false, true);
			}
		}

		//--------------------------------------------------
		void AmountTweenUpdate(float amountValue)
		{
			// Goes through the Amount property, so every tween step also runs `AmountUpdated`.
			Amount = amountValue;
			if (activeCampaign != null)
			{
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}


		//--------------------------------------------------
		public int Count
		{
			get
			{
				return count;
			}
			set
			{
				count = value;
			}
		}
		//--------------------------------------------------
		public Dictionary<string, object> Data { get { return data; } }
		//--------------------------------------------------
		public bool CanBuffAmount { get { return canBuffAmount; } }
		//--------------------------------------------------
		public double Bonus
		{
			get
			{
				return bonus;
			}
			set
			{
				SetBonus(value);
			}
		}
		//--------------------------------------------------
		public double AdditiveBonus
		{
			get
			{
				return additiveBonus;
			}
			set
			{
				if (!canBuffAmount) {
					return;
				}

				additiveBonus = value;
			}
		}

		//--------------------------------------------------
		public void UpdateLeveledParam(bool withEvent)
		{
			// Writes the leveled value into data under the parameter's name, so data reads see the
			// current level.
			data[levelingParam.Value.Info.EffectParam.Name] = levelingParam.Value.Info.GetValueAsParamObject(levelingParam.Value.LevelSource, levelingParam.Value.Growth);
			// The amount field is not reread from data after construction, so a double "amount"
			// parameter must also be written to the field, rounded from the growth value at the
			// current level.
			if (levelingParam.Value.Info.EffectParam.Name == "amount" && levelingParam.Value.Info.EffectParam.Type == EffectDef.ParamType.Double)
			{
				SetAmount(levelingParam.Value.Growth.GetRoundedValueAtLevel(levelingParam.Value.LevelSource), withEvent);
			}

			// Refreshing the display needs `activeCampaign`, so true is valid only after
			// `SetController`.
			if (withEvent)
			{
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}

		//--------------------------------------------------
		void LevelUpdated(IEffectLevelSource src)
		{
			if (levelingParam != null)
			{
				// Ignores level changes from any level source other than the one this effect
				// levels with.
				if (levelingParam.Value.LevelSource == src)
				{
					UpdateLeveledParam(true);
				}
			}
		}

		//--------------------------------------------------
		public void UpdateAmountIfNeeded()
		{
			// Recomputes the leveled value without firing events or refreshing the display.
			if (levelingParam != null)
			{
				UpdateLeveledParam(false);
			}
		}

		//-------------------------------------------
		private void SetupInstancedPropertiesFromEffectDef()
		{
			TimeStackType = def.TimeStackType;
		}

		//--------------------------------------------------
		public void Added()
		{
			// Subscribes to level changes; `Removed` unsubscribes with the same handler.
			if (levelingParam != null)
			{
				levelingParam.Value.LevelSource.OnLevelChanged += LevelUpdated;
			}

			// Computed only on the first `Added`, so a later `Added` after a rules change keeps
			// the first answer.
			if (!blockedByGameChangeChecked) {
				blockedByGameChangeChecked = true;
				blockedByGameChange = this.activeCampaign.CurrentRules.DisabledEffects.Contains (key);
			}

			// Percent amounts become fractions: a computed amount of 5 heals 0.05 per action,
			// which is scheduled with a time of 1.
			if (key == "heal" && CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
			{
				AddTimerAction(1f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, source, GetDefaultComputedAmount() / 100, 
				                                               CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target), null));
			}

			// Same heal as above, but the interval comes from the data "time" entry.
			if (key == "heal_time" && CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
			{
				double time = SafeRead.Double (data, "time");
				AddTimerAction((float)time, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, source, GetDefaultComputedAmount() / 100, 
					CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target), null));
			}

			// Uses `HealModifierAttackersReduce`, so the heal shrinks for each monster attacking
			// the slot.
			if (key == "self_heal_reduced_by_attackers" && CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
			{
				AddTimerAction(1f, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Heal, source, GetDefaultComputedAmount() / 100, 
				                                               CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target), HealModifierAttackersReduce));
			}

			// Interval defaults to 1 and can be overridden by data "interval".
			if (key == "damage_over_time" && CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
			{
				float interval = 1f;
				if (data.ContainsKey ("interval")) {
					interval = (float)Engine.Utilities.SafeRead.Double (data, "interval");
				}

				AddTimerAction(interval, new SlotHealOrDamageHandler(SlotHealOrDamageHandler.Mode.Damage, source, GetDefaultComputedAmount() / 100, 
			               CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target), null));
			}

			// Uses the raw amount field as the percent, not the computed amount.
			if (key == "dot_all_crusaders") {
				AddTimerAction(1f, new SlotDOTHandler(false, amount / 100, null, null));
			}

			// Starts the time limit from for_time, which an ability source may lengthen.
			if (data.ContainsKey("for_time"))
			{
				SetTimeLimit((float)GetTimeLimit());
			}

			if (key == "absorb_and_buff_dps_percent" && data.ContainsKey("absorb"))
			{
				// Builds a companion "add_hero_percent_dps,<absorb>,<target hero id>" effect;
				// `AddMatchingEffect` below adds it to the source hero.
				CrusadersObjects.IfThis<Hero>(target, hero =>
				{
					matchingEffect = new Effect(source, "add_hero_percent_dps," + SafeRead.Double(data, "absorb") + "," + hero.Def.ID);
					matchingEffect.Bonus = Bonus;
					matchingEffect.BubbleSource = BubbleSource;
				});
			}

			if (key == "transfer_dps" && data.ContainsKey("transfer") && data.ContainsKey("buff"))
			{
				// Rebuilds the transfer companion whenever the slot's hero changes; `Removed`
				// unsubscribes.
				CrusadersObjects.IfThis<FormationSlot>(target, slot =>
				{
					slot.OnSlotHeroChange += TransferSlotChanged;
				});

				// `CreateTransferEffect` builds a companion only when the target resolves to a
				// crusader hero.
				CreateTransferEffect();
			}

            if (key == "add_chance_revive")
            {

                // Registers this effect as a resurrector for the target slot alone; `Removed`
                // unregisters it the same way.
                CrusadersObjects.IfThis<GameScreen.FormationSlot>(target, slot =>
               {
                   activeCampaign.ResurrectionHandler.AddResurrector(this, slot.ToSingleEnumerable());
               });

            }
            if (key == "add_chance_revive_all")
            {
                // Registers this effect as a resurrector for every formation slot.
                activeCampaign.ResurrectionHandler.AddResurrector(this, this.controller.Formation.Slots);
            }

			// Adds any companion built above to the source hero; nothing happens when no companion
			// exists or the source is not a Hero.
			AddMatchingEffect();

			// The amount-function subscriptions below recompute the amount when the game state it
			// counts changes, and `Removed` unsubscribes the same set, so the two lists must stay
			// in step.
			if (def.AmountFuncName == "monsters_on_screen")
			{
				controller.Area.OnMonsterOnscreen += MonstersChanged;
				controller.Area.OnMonsterOffscreen += MonstersChanged;
			}


			if (def.AmountFuncName == "monsters_killed" || def.AmountFuncName == "minus_monsters_killed" || def.AmountFuncName == "per_monster_with_royal_command")
			{
				activeCampaign.EventDispatcher.MonsterKilled += MonsterKilled;
				activeCampaign.EventDispatcher.AreaChanged += AreaChanged;
			}
			if (def.AmountFuncName == "per_areas")
			{
				activeCampaign.EventDispatcher.AreaChanged += AreaChanged;
			}

			// The list is emptied before it is refilled, so it holds only this activation's slots.
			if (slotAttackListeners != null)
			{
				slotAttackListeners.Clear();
			}

            // With a data id, the watched slot is that hero's slot; the no_hero_id variant, or
            // data without an id, watches the target slot instead.
            if (def.AmountFuncName == "attacking_monsters" || def.AmountFuncName == "attacking_monsters_no_hero_id")
            {
                GameScreen.FormationSlot slot = null;
                if (data.ContainsKey("id") && def.AmountFuncName != "attacking_monsters_no_hero_id")
                {
                    GameScreen.Hero hero = activeCampaign.HeroHandler.GetHeroByID(SafeRead.Int(data, "id"));
                    if (hero != null)
                    {
                        slot = CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(hero);
                    }
                }
                else if (CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
                {
                    slot = CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target);
                }

                if (slot != null)
                {
                    slot.OnAttackingMonstersChanged += AttackersChanged;
                    if (slotAttackListeners == null)
                    {
                        slotAttackListeners = new List<FormationSlot>();
                    }
                    slotAttackListeners.Add(slot);
                }
            }

			// Amounts that count crusaders in the formation recompute when any hero changes slot.
			if (def.AmountFuncName == "per_tagged_crusader" || def.AmountFuncName == "reduce_per_tagged_crusader" || def.AmountFuncName == "per_any_tagged_crusader" ||
				def.AmountFuncName == "per_target_crusader" || def.AmountFuncName == "additional_per_any_tagged_crusader")
			{
				activeCampaign.EventDispatcher.HeroSlotChanged += AmountChangedBySlot;
			}

			// Watches every slot in the same formation column as the hero given by data id.
			if (def.AmountFuncName == "attacking_monsters_col" && data.ContainsKey("id"))
			{
				GameScreen.Hero hero = activeCampaign.HeroHandler.GetHeroByID(SafeRead.Int(data, "id"));
				if (hero != null && CrusadersObjects.IsThis<GameScreen.FormationSlot>(hero))
				{
					GameScreen.FormationSlot slot = CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(hero);
                    if (slotAttackListeners == null)
                    {
                        slotAttackListeners = new List<FormationSlot>();
                    }
                    // The formation def's columns are indexed by the slot's column number, and
                    // each entry lists the slot defs in that column.
                    List<FormationSlotDef> column = slot.ParentFormation.Def.Columns[slot.SlotDef.Column];
					foreach (FormationSlotDef slotDef in column)
					{
						GameScreen.FormationSlot colSlot = slot.ParentFormation.GetSlotFromDef(slotDef);
						colSlot.OnAttackingMonstersChanged += AttackersChanged;
                        slotAttackListeners.Add(colSlot);
					}
				}
			}

			// Recomputes whenever the Royal Command ability is activated; `Removed` unsubscribes.
			if (def.AmountFuncName == "per_monster_with_royal_command")
			{
				activeCampaign.EventDispatcher.AbilityActivated += RoyalCommandActivated;
			}

			// Chance and amount are percents turned into fractions: a chance of 25 becomes 0.25.
			if (def.EffectKey == "storm_of_flame_chance_any_death")
			{
				// With persistence allowed, the handler may belong to the source instead of this
				// effect, and `Removed` does not call Remove on such a handler.
				GameScreen.StormOfFlameHandler handler = GetActiveEffectHandler<GameScreen.StormOfFlameHandler>(controller, true, true);
				handler.Init(SafeRead.Double(data, "chance") / 100, amount / 100, SafeRead.Int(data, "max_charges"), SafeRead.Int(data, "cooldown"));
				handler.Add();
			}

			if (def.EffectKey == "event_buff" && data.ContainsKey("id"))
			{
				// The event buff waits until the tutorial is done; `Removed` cancels that wait and
				// deactivates the event.
				controller.RunOnTutorialDone(AddEventBuffEffects);
			}

			if (def.EffectKey == "parry_damage" && CrusadersObjects.IsThis<FormationSlot>(target))
			{
				ParryDamageHandler handler = GetActiveEffectHandler<ParryDamageHandler>(controller, true, true);
				ParryDamageHandler.MaxTimeInfo maxInfo = null;
				// A max time limit is passed only when both max_time and cooldown_time are
				// present; otherwise null.
				if (data.ContainsKey("max_time") && data.ContainsKey("cooldown_time")) {
					maxInfo = new ParryDamageHandler.MaxTimeInfo () {
						MaxTime = (float)SafeRead.Double (data, "max_time"),
						Cooldown = (float)SafeRead.Double (data, "cooldown_time")
					};
				}
				handler.Init(CrusadersObjects.GetThisAs<FormationSlot>(target), (float)SafeRead.Double(data, "time"), maxInfo);
				handler.Add();
			}

			if (def.EffectKey == "revive_with_dps_reduction") {
				// Receives this effect, the target slot and data "limit".
				ReviveWithReductionHandler handler = GetActiveEffectHandler<ReviveWithReductionHandler>(controller, true, true);
				handler.Init(this, CrusadersObjects.GetThisAs<FormationSlot>(target), SafeRead.Int(data, "limit"));
				handler.Add();
			}

			if (def.EffectKey == "spawn_special_monster")
			{
				// Spawns the monster given by data id when the data condition string holds.
				SpawnSpecialMonsterHandler handler = GetActiveEffectHandler<SpawnSpecialMonsterHandler>(controller, true, true);
				handler.Init(SafeRead.Int(Data, "id"), SafeRead.GetString(Data, "condition"));
				handler.Add();
			}

			if (def.EffectKey == "effect_to_random_monsters") {
				// Persistence is off here, so the handler is always local and `Removed` calls
				// Remove on it.
				ApplyEffectToRandomMonsters handler = GetActiveEffectHandler<ApplyEffectToRandomMonsters>(controller, true, false);
				handler.Init(SafeRead.DictStrObj(data, "apply_effect"), SafeRead.Int(data, "count"), this, source, target);
				handler.Add();
			}

			// Applies only when the source is a Hero; the health percent becomes a fraction, so 20
			// becomes 0.2.
			if (def.EffectKey == "health_for_global_dps_multiplier_mult" || def.EffectKey == "health_for_hero_dps_multiplier_mult")
			{
				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				if (hero != null)
				{
					TradeHealthForEffectAmount handler = GetActiveEffectHandler<TradeHealthForEffectAmount>(controller, true, true);
					handler.Init(source, hero, SafeRead.Double(data, "health") / 100, SafeRead.Double(data, "time"));
					handler.Add();
				}
			}

			if (def.EffectKey == "duplicate_target_formation_abilities")
			{
				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				FormationSlot slot = CrusadersObjects.GetThisAs<FormationSlot>(target);
				// Needs both a Hero source and a FormationSlot target; the computed amount is
				// passed through unchanged.
				if (hero != null && slot != null)
				{
					DuplicateFormationAbilities handler = GetActiveEffectHandler<DuplicateFormationAbilities>(controller, true, false);
					handler.Init(source, hero, slot, GetDefaultComputedAmount());
					handler.Add();
				}
			}

			if (def.EffectKey == "receive_self_healing")
			{
				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				if (hero != null)
				{
					// The handler receives this effect so it can read its amounts later.
					ReceiveSelfHealingHandler handler = GetActiveEffectHandler<ReceiveSelfHealingHandler>(controller, true, false);
					handler.Init(hero, this);
					handler.Add();
				}
			}

			if (def.EffectKey == "darken_screen")
			{
				// Tint is a fraction of the amount: 40 gives 0.4; `Removed` sets it back to 0.
				controller.Formation.SetOverlayTint(this, amount / 100);
			}

			if (def.EffectKey == "click_damage_clicking_multiplier")
			{
				ClickDamageClickingMultiplierHandler handler = GetActiveEffectHandler<ClickDamageClickingMultiplierHandler>(controller, true, false);
				handler.Init(this);
				handler.Add();
			}

			if (def.AmountFuncName == "if_not_clicked" && data.ContainsKey("time"))
			{
				// Built only when data gives the idle time.
				NotClickedForTimerHandler handler = GetActiveEffectHandler<NotClickedForTimerHandler>(controller, true, false);
				handler.Init((float)SafeRead.Double(data, "time"));
				handler.Add();
			}

			if (def.AmountFuncName == "per_hero_with_fa" || def.AmountFuncName == "per_hero_not_with_fa")
			{
				// Recomputes when a formation ability effect is added or removed, filtered by data
				// ability_id in the handler.
				activeCampaign.EventDispatcher.FormationAbilityEffectAddedOrRemoved += FormationAbilityTimerFired;
			}

			if (def.EffectKey == "auto_quest_and_gold_goober_pickup" || def.EffectKey == "buff_auto_goober_pickup_time")
			{
				// Recomputes the minimum pickup time now and again whenever the target hero
				// changes slot.
				controller.GooberManager.CalculateMinPickupTime();

				activeCampaign.EventDispatcher.HeroSlotChanged += HeroChangedGooberTime;
			}


			if (def.AmountFuncName == "per_areas_unlocked" || def.AmountFuncName == "per_areas_unlocked_negative")
			{
				// Recomputes whenever a new area is unlocked.
				activeCampaign.EventDispatcher.AreaUnlocked += AreaCompleted;
			}

			if (def.AmountFuncName == "per_source_fa_buff")
			{
				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				if (hero != null)
				{
					// Recomputes when the source hero gains or loses a bubble effect.
					hero.HeroBubbleEffectAdded += FormationAbilityBuffsChanged;
					hero.HeroBubbleEffectRemoved += FormationAbilityBuffsChanged;
				}
			}

			if (def.AmountFuncName == "percent_of_storm_rider")
			{
				// Only the storm_rider_mult stat triggers a recompute.
				activeCampaign.EventDispatcher.StatChanged += StormRiderStatChanged;
			}

			if (def.AmountFuncName == "per_most_fa_buffs_limit_100") {
				// Subscribes to the slots present at this moment; `Removed` unsubscribes from the
				// slots present then.
				foreach (FormationSlot slot in this.controller.Formation.Slots) {
					slot.OnAddEffectBubble += SlotFormationAbilityBuffsChanged;
					slot.OnRemoveEffectBubble += SlotFormationAbilityBuffsChanged;
				}
			}

			if (def.EffectKey == "instant_damage")
			{
				var hero = CrusadersObjects.GetThisAs<Hero>(target);
				if (hero != null)
				{
					// Damage is a percent of max health: max health 200 with amount 25 deals 200 *
					// 0.25 = 50.
					var damage = hero.MaxHealth * (GetDefaultComputedAmount() / 100);
					// Benched heroes take the damage directly; heroes in the formation take it
					// through their slot.
					if (hero.Benched)
					{
						hero.TakeDamage(damage);
					}
					else
					{
						var slot = this.controller.Formation.Slots[hero.SlotID];
						slot.DamageHero(damage, true);
					}
				}
			}


			// Set last, so `UpdateSource` is allowed while `Added` is still wiring things up.
			isEffectAdded = true;
		}


		//--------------------------------------------------
		private void FormationAbilityTimerFired(ActiveCampaignData e, FormationAbility ability) {
			// Only the ability named by data ability_id counts; without that key, the event is
			// ignored.
			if (data.ContainsKey("ability_id")) {
				int abilityId = SafeRead.Int(data, "ability_id");
				if (ability.Def.ID == abilityId) {
					AmountUpdated();
					activeCampaign.DisplayValuesUpdated(true, false);
				}
			}
		}


		//--------------------------------------------------
		private double GetTimeLimit()
		{
			// Returns 0 without for_time; a formation ability source may change the duration
			// through GetBuffedEffectTime.
			double ret = 0.0;
			if (data.ContainsKey("for_time"))
			{
				ret = SafeRead.Double(data, "for_time");
				FormationAbility ability = CrusadersObjects.GetThisAs<FormationAbility>(source);
				if (ability != null)
				{
					ret = ability.GetBuffedEffectTime(ret);
				}
			}

			return ret;
		}

		//--------------------------------------------------
		private void CreateTransferEffect()
		{
			CrusadersObjects.IfThis<Hero>(target, hero =>
			                              {
				// Marks the hero for a DPS update, drops the old companion, and builds
				// "receive_transfered_dps,<buff>,<transfer>,<hero id>"; callers add it with
				// `AddMatchingEffect`.
				if (hero.Type == Hero.HeroType.Crusader)
				{
					hero.SetNeedsDPSUpdate();
					RemoveMatchingEffect();
					matchingEffect = new Effect(source, "receive_transfered_dps," + SafeRead.Double(data, "buff") + "," + SafeRead.Double(data, "transfer") + "," + hero.Def.ID);
					matchingEffect.Bonus = Bonus;
					matchingEffect.BubbleSource = BubbleSource;
				}
			});
		}

		//--------------------------------------------------
		private void AddMatchingEffect()
		{
			if (matchingEffect != null)
			{
				// The companion goes onto the source hero only; with a non-Hero source it is built
				// but never added.
				CrusadersObjects.IfThis<Hero>(source, owner =>
				{
					activeCampaign.AddEffect(matchingEffect, owner);
				});
			}
		}


		//--------------------------------------------------
		public void SetTimeLimit(float time)
		{
			// One timer instance is reused across calls.
			if (timeLimit == null)
			{
				timeLimit = new SimpleTimer();
			}
			timeLimit.Start(time, TimeUp, false);
		}

		//--------------------------------------------------
		private void AddEventBuffEffects()
		{
			int eventID = SafeRead.Int(data, "id");
			// Does nothing when the event id is unknown to the user's special events.
			SpecialEventHandler ev = activeCampaign.UserData.SpecialEvents.GetEvent(eventID);
			if (ev != null)
			{
				ev.ActivateEventEffects(controller);
			}
		}





		//--------------------------------------------------
		private double HealModifierAttackersReduce(double percent)
		{
			if (CrusadersObjects.IsThis<GameScreen.FormationSlot>(target))
			{
				// Reduction scales with attackers: reduction 10 and 3 attackers give 0.3, so a
				// percent of 0.5 becomes 0.2, never below 0; non-slot targets are unchanged.
				double reduceBy = 0;
                GameScreen.FormationSlot slot = CrusadersObjects.GetThisAs<GameScreen.FormationSlot>(target);
				if (slot.NumAttackers > 0 && data.ContainsKey("reduction"))
				{
					reduceBy = (SafeRead.Double(data, "reduction") / 100) * slot.NumAttackers;
				}
				return Math.Max(0, percent - reduceBy);
			}

			return percent;
		}

		//--------------------------------------------------
		private void RoyalCommandActivated(GameScreen.ActiveCampaignData act, AbilityDef ability)
		{
			// Only Royal Command activations trigger a recompute.
			if (ability.ID == AbilityDef.AbilityRoyalCommand)
			{
				AmountUpdated();
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}

		//--------------------------------------------------
		private void FormationAbilityBuffsChanged(IEffectSourceWithBubble source)
		{
			// Recomputes the amount and refreshes the display for any bubble change on the source
			// hero.
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(true, false);
		}

		private void SlotFormationAbilityBuffsChanged() {
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(true, false);
		}

		//--------------------------------------------------
		private void AttackersChanged(GameScreen.FormationSlot slot, FormationSlot.AttackingMonsterChangeType type)
		{
			// Each handler in this group recomputes the amount and then refreshes the display with
			// the flags shown.
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(false, false);
		}

		//--------------------------------------------------
		private void MonstersChanged()
		{
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(false, false);
		}

		//--------------------------------------------------
		private void MonsterKilled(GameScreen.ActiveCampaignData e, MonsterDef def, GameScreen.Monster.MonsterDamageType damage)
		{
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(false, false);
		}

		//--------------------------------------------------
		private void AreaChanged(GameScreen.ActiveCampaignData e, GameScreen.AreaLevel area)
		{
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(false, false);
		}

		//--------------------------------------------------
		private void AreaCompleted(GameScreen.ActiveCampaignData e, GameScreen.AreaLevel area)
		{
			AmountUpdated();
			activeCampaign.DisplayValuesUpdated(true, false);
		}

		//--------------------------------------------------
		private void StormRiderStatChanged(GameScreen.ActiveCampaignData e, string statName)
		{
			if (statName == "storm_rider_mult") {
				AmountUpdated();
				activeCampaign.DisplayValuesUpdated(true, false);
			}
		}

		//--------------------------------------------------
		private void TransferSlotChanged(FormationSlot slot)
		{
			// Order matters: the old companion is removed before a new one is built for the slot's
			// current hero and added to the source.
			RemoveMatchingEffect();
			CreateTransferEffect();
			AddMatchingEffect();

			activeCampaign.DisplayValuesUpdated(true, false);
		}

		//--------------------------------------------------
		private void TimeUp()
		{
			// Removes this effect from the campaign when for_time runs out, then refreshes the
			// display.
			activeCampaign.RemoveEffect(this);
			activeCampaign.DisplayValuesUpdated(true, false);


		}

		//--------------------------------------------------
		protected void AddTimerAction(float time, FormationTimedAction action)
		{
			// Keeps a local list of the action so that `Removed` and `AmountUpdated` can reach it.
			if (timerActions == null)
			{
				timerActions = new List<FormationTimedAction>();
			}
			timerActions.Add(action);
			// The formation's timed action list runs the action at the given time interval.
			controller.Formation.TimedActions.AddAction(time, action);
		}

		//--------------------------------------------------
		public void Removed()
		{
			// `Removed` mirrors `Added`: every subscription, handler and timer made there is
			// undone here using the same key and amount-function checks.
			if (levelingParam != null)
			{
				levelingParam.Value.LevelSource.OnLevelChanged -= LevelUpdated;
			}

			// Cleared first, so the source may be changed again once removal starts.
			isEffectAdded = false;

			collections.Clear();

			if (timerActions != null)
			{
				foreach (FormationTimedAction action in timerActions)
				{
					// Actions are deactivated in place rather than taken out of the formation's
					// list.
					action.Active = false;
				}
			}

			if (timeLimit != null)
			{
				// The timer is stopped and dropped, so a later `AddStackingTime` finds none and
				// does nothing.
				timeLimit.Stop();
				timeLimit = null;
			}

			RemoveMatchingEffect();

			if (def.AmountFuncName == "per_tagged_crusader" || def.AmountFuncName == "reduce_per_tagged_crusader" || def.AmountFuncName == "per_any_tagged_crusader" ||
				def.AmountFuncName == "per_target_crusader" || def.AmountFuncName == "additional_per_any_tagged_crusader")
			{
				activeCampaign.EventDispatcher.HeroSlotChanged -= AmountChangedBySlot;
			}

			if (def.AmountFuncName == "monsters_on_screen")
			{
				controller.Area.OnMonsterOnscreen -= MonstersChanged;
				controller.Area.OnMonsterOffscreen -= MonstersChanged;
			}

			if (def.AmountFuncName == "monsters_killed" || def.AmountFuncName == "minus_monsters_killed" ||  def.AmountFuncName == "per_monster_with_royal_command")
			{
				activeCampaign.EventDispatcher.MonsterKilled -= MonsterKilled;
				activeCampaign.EventDispatcher.AreaChanged -= AreaChanged;
			}

			if (def.AmountFuncName == "per_areas")
			{
				activeCampaign.EventDispatcher.AreaChanged -= AreaChanged;
			}

			if (def.AmountFuncName == "per_monster_with_royal_command")
			{
				activeCampaign.EventDispatcher.AbilityActivated -= RoyalCommandActivated;
			}

			// The slot list stays filled, but the next `Added` empties it before subscribing
			// again.
			if (slotAttackListeners != null)
			{
                foreach (var slot in slotAttackListeners)
				{
					slot.OnAttackingMonstersChanged -= AttackersChanged;
				}
			}

            if (key == "add_chance_revive")
            {
                CrusadersObjects.IfThis<GameScreen.FormationSlot>(target, slot =>
                {
                    activeCampaign.ResurrectionHandler.RemoveResurrector(this, slot.ToSingleEnumerable());
                });

            }
            else if (key == "add_chance_revive_all")
            {
                activeCampaign.ResurrectionHandler.RemoveResurrector(this, this.controller.Formation.Slots);
            }


			// Only locally created handlers are removed here; persistent handlers that belong to
			// the source stay in place.
			foreach (ActiveEffectHandler handler in localActiveEffectHandlers)
			{
                handler.Remove();
			}
			localActiveEffectHandlers.Clear();

			if (def.EffectKey == "event_buff" && data.ContainsKey("id"))
			{
				// The pending tutorial callback is cancelled first, so a buff that was never
				// applied is not applied after removal.
				controller.CancelOnTutorialDone(AddEventBuffEffects);
				int eventID = SafeRead.Int(data, "id");
				SpecialEventHandler ev = activeCampaign.UserData.SpecialEvents.GetEvent(eventID);
				if (ev != null)
				{
					ev.DeactivateEventEffects(controller);
				}
			}

			if (def.EffectKey == "transfer_dps")
			{
				CrusadersObjects.IfThis<FormationSlot>(target, slot =>
				{
					slot.OnSlotHeroChange -= TransferSlotChanged;
				});
			}

			if (def.EffectKey == "darken_screen")
			{
				controller.Formation.SetOverlayTint(this, 0);
			}

			if (def.EffectKey == "auto_quest_and_gold_goober_pickup" || def.EffectKey == "buff_auto_goober_pickup_time")
			{
				controller.GooberManager.CalculateMinPickupTime();

				activeCampaign.EventDispatcher.HeroSlotChanged -= HeroChangedGooberTime;
			}


			if (def.AmountFuncName == "per_areas_unlocked" || def.AmountFuncName == "per_areas_unlocked_negative")
			{
				activeCampaign.EventDispatcher.AreaUnlocked -= AreaCompleted;
			}

			if (def.AmountFuncName == "per_source_fa_buff")
			{
				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				if (hero != null)
				{
					hero.HeroBubbleEffectAdded -= FormationAbilityBuffsChanged;
					hero.HeroBubbleEffectRemoved -= FormationAbilityBuffsChanged;
				}
			}

			if (def.AmountFuncName == "percent_of_storm_rider")
			{
				activeCampaign.EventDispatcher.StatChanged -= StormRiderStatChanged;
			}

			if (def.AmountFuncName == "per_most_fa_buffs_limit_100") {
				foreach (FormationSlot slot in this.controller.Formation.Slots) {
					slot.OnAddEffectBubble -= SlotFormationAbilityBuffsChanged;
					slot.OnRemoveEffectBubble -= SlotFormationAbilityBuffsChanged;
				}
			}

			// Dropping the tween means the next `SetAmountTween` builds a new one and takes its
			// repeat value again.
			if (amountTween != null)
			{
				amountTween.Stop();
				amountTween = null;
			}

			if (amountTweenResetTimer != null)
			{
				amountTweenResetTimer.Stop();
				amountTweenResetTimer = null;
			}

			// Clearing before the call makes each subscription fire at most once, even if the
			// callback subscribes again.
			Action onRemoved = OnRemoved;
			OnRemoved = null;
			if (onRemoved != null)
			{
				onRemoved();
			}
		}



		/// <summary>
		/// Callback run once at the end of `Removed` and then cleared.
		/// </summary>
		public Action OnRemoved;

		//--------------------------------------------------
		private void HeroChangedGooberTime(ActiveCampaignData e, Hero hero)
		{
			// Only a slot change of this effect's target hero affects the pickup time.
			if (hero == CrusadersObjects.GetThisAs<Hero>(target))
			{
				controller.GooberManager.CalculateMinPickupTime();
			}
		}



		//--------------------------------------------------
		private void RemoveMatchingEffect()
		{
			if (matchingEffect != null)
			{
				// The companion is removed from the campaign and forgotten, so later calls do
				// nothing.
				activeCampaign.RemoveEffect(matchingEffect);
				matchingEffect = null;
			}
		}



		//--------------------------------------------------
		private void AmountChangedBySlot(ActiveCampaignData e, Hero hero)
		{
			// Recomputes the amount only; it does not refresh the display.
			AmountUpdated();
		}

		//--------------------------------------------------
		private void SetBonus(double bonus)
		{
			// When buffing is off, both this effect and its companion keep their current bonus.
			if (!canBuffAmount)
			{
				return;
			}

			this.bonus = bonus;
			if (matchingEffect != null)
			{
				// The companion always carries the same bonus as this effect.
				matchingEffect.Bonus = bonus;
			}

			AmountUpdated();
		}

        //--------------------------------------------------
        public bool CanAddStackTime(Effect otherEffect)
        {
            // Time stacking needs both effects to have for_time and the same stacking mode, with
            // None on either side ruling it out.
            if (this.TimeStackType == EffectDef.EffectTimeStacking.None || otherEffect.TimeStackType == EffectDef.EffectTimeStacking.None)
            {
                return false;
            }

            return (this.Data.ContainsKey("for_time") && otherEffect.Data.ContainsKey("for_time") && this.TimeStackType == otherEffect.TimeStackType);
        }

        //--------------------------------------------------
        public void AddStackingTime(Effect effect)
        {
            if (effect.TimeStackType != this.TimeStackType || effect.TimeStackType == EffectDef.EffectTimeStacking.None || this.TimeStackType == EffectDef.EffectTimeStacking.None)
            {
                return;
            }

            // TimeAdd extends the running timer by this effect's own for_time, and TimeReset sets
            // its time to that value; with no running timer, nothing changes.
            switch (TimeStackType)
            {
                case EffectDef.EffectTimeStacking.TimeAdd:
                    {
                        if (timeLimit != null)
                        {
                            timeLimit.AddTime((float)this.GetTimeLimit());
                        }
                        break;
                    }
                case EffectDef.EffectTimeStacking.TimeReset:
                    {
                        if (timeLimit != null)
                        {
                            timeLimit.SetTime((float)this.GetTimeLimit());
                        }
                        break;
                    }
            }
        }


		//--------------------------------------------------
		public bool AllowForQuery(EffectQueryParams queryParams)
		{
			// Checks run in order and the first failure rejects: game-rule block, slot state, hero
			// state, buff source, then the query's filter.
			if (blockedByGameChange) {
				return false;
			}

			FormationSlot slot = CrusadersObjects.GetThisAs<FormationSlot>(target);
			if (slot != null)
			{
				// An empty slot filters out every effect targeted at it.
				if (!slot.HasHero)
				{
					return false;
				}

				// For an escort hero's slot, only effects whose source is that same escort hero
				// apply.
				if (slot.GetHero().IsEscort)
				{
					bool validEffect = false;

					if (CrusadersObjects.IsThis<GameScreen.Hero>(source) && CrusadersObjects.GetThisAs<GameScreen.Hero>(source) == slot.GetHero()) {
						validEffect = true;
					}

					if (!validEffect) {
						return false;
					}

				}
			}

			if (Owned)
			{

				Hero hero = CrusadersObjects.GetThisAs<Hero>(source);
				if (hero == null)
				{
					hero = CrusadersObjects.GetThisAs<Hero>(target);
				}
				if (hero != null)
				{
					// hero_max_level_add is exempt from the dead, benched and blocked checks, but
					// not from the upgrade level check.
					if (!queryParams.IncludeFromDeadHeroes && !hero.Alive && key != "hero_max_level_add")
					{
						return false;
					}
					if (!queryParams.IncludeBenchedHeroes && hero.Benched && key != "hero_max_level_add")
					{
						return false;
					}
					UpgradeDef upgrade = CrusadersObjects.GetThisAs<UpgradeDef>(source);
					// An upgrade applies only once the hero reaches its required level.
					if (upgrade != null && hero.Level < upgrade.RequiredLevel)
					{
						return false;
					}
					// Blocked heroes keep effects from formation abilities that the current rules
					// list in BlockedHeroFormationAbilities.
					if (queryParams.WithStatus && hero.Blocked && key != "hero_max_level_add") {
						//Special exception for things that do the opposite of affecting blocked heroes.
						bool overridden = false;
						FormationAbility ability = CrusadersObjects.GetThisAs<FormationAbility> (source);
						if (ability != null && this.activeCampaign.CurrentRules.HeroesBlockedByArea != null && this.activeCampaign.CurrentRules.HeroesBlockedByArea.BlockedHeroFormationAbilities != null) {
							overridden = this.activeCampaign.CurrentRules.HeroesBlockedByArea.BlockedHeroFormationAbilities.Contains(ability.Def.ID);
						}
						if (!overridden) {
							return false;
						}
					}
						
				}
			}

			// Effects from buffs are excluded unless the query asks for buffs.
			if (!queryParams.IncludeBuffs && CrusadersObjects.IsThis<BuffDef>(source))
			{
				return false;
			}

			if (queryParams.FilterFunc != null && !queryParams.FilterFunc(this))
			{
				return false;
			}

			return true;
		}

		//--------------------------------------------------
		public double GetDefaultComputedAmount(string amountKey = null)
		{
			// Uses the default query and the first collection, which makes it the value used for
			// timed actions and descriptions.
			return GetComputedAmount(amountKey, null, null);
		}

		//--------------------------------------------------
		public double GetComputedAmount(string amountKey, EffectQueryParams queryParams, IEffectOwner collection)
		{
			if (queryParams == null)
			{
                // Builds the same default query parameters used elsewhere in this class.
                queryParams = new EffectQueryParams(controller, false, true, true, false, true, null);
			}
			if (collection == null)
			{
				// Falls back to the first owner, or null when the effect has no owners.
				collection = this.Collections.FirstOrDefault();
			}


            double amount;
			// With a key, the value is read straight from data instead of the amount field.
			if (amountKey == null)
			{
				amount = this.Amount;
			}
			else
			{
				amount = SafeRead.Double(this.Data, amountKey); 
			}

			// Pipeline: BeforeBonus calculator, additional functions, bonus and additive bonus,
			// cross-hero multiplier, then AfterBonus calculator.
			if (def.AmountCalculator != null && def.AmountCalcLocation == EffectDef.AmountCalculationLocation.BeforeBonus)
			{
				amount = def.AmountCalculator.Invoke(this, queryParams, collection, amount, this.activeCampaign);
			}
			if (additionalCalculation != null)
			{
				for (int idx = 0; idx < additionalCalculation.Count; ++idx)
				{
					AmountFunction calculation = additionalCalculation[idx];
					amount = calculation(this, queryParams, collection, amount, this.activeCampaign);
				}
			}

			if (!def.ManualBonusCalc) {
				// A null BonusKeys list means every key gets the bonus; otherwise the requested
				// key must be in the list.
				if (def.BonusKeys == null || def.BonusKeys.Contains (amountKey))
				{
					amount *= bonus;
					amount += additiveBonus;
				}
			}

			// Skipping this key keeps the crusader buff effects from querying themselves while
			// their own amount is computed.
			if (key != "increase_buff_effects_from_crusader") {
				Hero sourceHero = CrusadersObjects.GetThisAs<Hero> (source);
				Hero targetHero = CrusadersObjects.GetThisAs<Hero> (target);
				if (targetHero == null) {
					targetHero = CrusadersObjects.GetThisAs<Hero> (collection);
				}
				// Only buffs from a different hero are scaled: the target's matching effects for
				// the source hero are multiplied together, starting from 1.
				if (sourceHero != null && targetHero != null && sourceHero != targetHero) {
					double multiplyBy = targetHero.Effects.GetSingleEffectValue ("increase_buff_effects_from_crusader", null, 1, EffectCombineMode.Multiplicative, new EffectQueryParams (controller, false, true, true, false, true, 
						(Effect effect) => {
							return effect.Data.ContainsKey ("source_hero") && SafeRead.Int (effect.Data, "source_hero") == sourceHero.Def.ID;
						}));
					amount *= multiplyBy;
				}
			}

			if (def.AmountCalculator != null && def.AmountCalcLocation == EffectDef.AmountCalculationLocation.AfterBonus)
			{
				amount = def.AmountCalculator.Invoke(this, queryParams, collection, amount, this.activeCampaign);
			}

			return amount;
		}

		//--------------------------------------------------
		public double GetEffectValue(double input, EffectQueryParams queryParams, EffectCombineMode combineMode, IEffectOwner collection, string amountKey = null)
		{
			// Additive mode: amount 5 with count 3 turns an input of 10 into 25, or into -5 when
			// the def is Negative.
			double amount = GetComputedAmount(amountKey, queryParams, collection);
            switch (combineMode)
            {
                case EffectCombineMode.Additive:
                    {
						if (def.Negative) {
							return input - (amount * count);
						} else {
                        	return input + (amount * count);
						}
                    }
				case EffectCombineMode.Multiplicative:
				case EffectCombineMode.MultiplicativeAddPools:
                    {
						if (def.IsPercentBonus)
						{ //converts percent like 130% to 1.3
							// Percent amounts are divided by 100. Plain multiplicative compounds
							// each copy: 50% with count 2 gives 1.5 * 1.5, a factor of 2.25, or
							// 0.5 * 0.5 = 0.25 when Negative. AddPools multiplies instead:
							// 0.5 * 2 = 1.0, a factor of 2.0.
							double finalMult = def.Negative ? 1 - Math.Pow(1 - amount / 100, count) : Math.Pow(1 + amount / 100, count) - 1;
							if (combineMode == EffectCombineMode.MultiplicativeAddPools) {
								finalMult = (amount / 100) * count;
							}
							if (def.Negative) {
								return input * (1.0 - finalMult);
							} else {

								return input * (1.0 + finalMult);
							}
						}
						else
						{
							// Plain values act as factors: 2 with count 3 gives 8, and AddPools
							// gives 2 * 3 = 6; Negative divides the input instead of multiplying.
							double finalMult = Math.Pow(amount, count);
							if (combineMode == EffectCombineMode.MultiplicativeAddPools) {
								finalMult = amount * count;
							}
							if (def.Negative) {
								return input / finalMult;
							} else {

								return input * finalMult;
							}
						}
                    }
            }
            // Combine modes other than these leave the input unchanged.
            return input;
		}


		//--------------------------------------------------
		public T GetActiveEffectHandler<T>(GameScreen.CrusadersGameController controller, bool createIfNotFound = true, bool persistentIfPossible = true) where T : ActiveEffectHandler, new()
		{
			// A persistent source owns the handler and returns it from its own store, so it
			// outlives this effect and is never put in the local list.
			if (source is IPersistentActiveEffectOwner) {
				if (persistentIfPossible) {
					return ((IPersistentActiveEffectOwner)source).GetActiveEffectSource ().GetActiveEffectHandler<T> (controller, createIfNotFound);
				}
			}

			// Reuses the first local handler of the requested type before creating a new one.
			T ret = GetExistingActiveEffectHandler<T>();
			if (ret != null)
			{
				return ret;
			}

			if (createIfNotFound)
			{
				// A new handler gets `Setup` here; callers still call `Init` and `Add` on it.
				ret = new T();
				ret.Setup(controller);
				localActiveEffectHandlers.Add(ret);
				return ret;
			}
			return null;
		}


		//--------------------------------------------------
		public T GetExistingActiveEffectHandler<T>() where T : ActiveEffectHandler
		{
			// A handler held by a persistent source wins over a local one of the same type.
			if (source is IPersistentActiveEffectOwner) {
				T persistent = ((IPersistentActiveEffectOwner)source).GetActiveEffectSource ().GetExistingActiveEffectHandler<T> ();
				if (persistent != null) {
					return persistent;
				}
			}

			foreach (ActiveEffectHandler handler in localActiveEffectHandlers)
			{
				if (handler is T)
				{
					return (T)handler;
				}
			}
			return null;
		}

		//--------------------------------------------------
		public void RemoveActiveEffectHandler<T>() where T : ActiveEffectHandler, new()
		{
			if (CrusadersObjects.IsThis<FormationAbilityEffectHandler> (source)) {
				((IPersistentActiveEffectOwner)source).GetActiveEffectSource().RemoveActiveEffectHandler<T> ();
				return;
			}

			// Removes only the first local handler of the type, without calling Remove on it.
			for (int idx = 0; idx < localActiveEffectHandlers.Count; ++idx)
			{
				if (localActiveEffectHandlers[idx] is T)
				{
					localActiveEffectHandlers.RemoveAt(idx);
					break;
				}
			}
		}

		public void AmountUpdated() {
			if (this.timerActions != null) {
				foreach (var timerAct in this.timerActions) {
					// Timed heal or damage actions get the new computed amount as a fraction, so
					// their next tick uses it.
					if (timerAct is SlotHealOrDamageHandler) {
						((SlotHealOrDamageHandler)timerAct).Percent = this.GetDefaultComputedAmount () / 100.0;
					} 
				}
			}

			// Each owner is told the amount changed so its cached totals can be refreshed.
			foreach (var collec in this.collections) {
				collec.Effects.FireEffectAmountChanged (this);
			}
		}

		public string GetBonusString(CrusadersGameController controller, bool isApplied, double accountForAppliedRate = 1) {
            string bonusString = null;
			// Returns null unless the def displays bonuses, an additive bonus is positive, or
			// ForceShowBonus is set.
			if (this.def.BonusDisplay != EffectDef.BonusDisplayType.None || this.AdditiveBonus > 0 || this.ForceShowBonus) {
                if (this.def.EffectKey == "store_dps_for_clk_dmg") {
                    // This key shows the stored click value instead of a percent.
                    bonusString = CrusadersGameDataSet.Instance.GetTextDefineByKey("stored_clk") + ": " + Engine.Utilities.Utils.FormatBigNumber(controller.ActiveCampaignData.StoredClick);
                } else {
                    if (isApplied) {  
                        double number = 0;
                        // With an owner, the factor is the multiplicative result applied to 1;
                        // without one, the computed amount itself is used.
                        if (this.Collections.Count > 0) {
                            number = this.GetEffectValue(1, new EffectQueryParams(controller, false, true, true, false, true, null), EffectCombineMode.Multiplicative, this.Collections.First());
                        } else {
                            number = this.GetDefaultComputedAmount();
                        }
						// Scales the gain down by the applied rate: a factor of 1.3 with a rate of
						// 2 becomes 0.3 / 2 + 1 = 1.15, shown as 15%.
						number = (number - 1) / accountForAppliedRate + 1;

						string amountTitle = string.Empty;
						// Factors of 1 or more use the bonus label; lower factors use the debuff
						// label and show a negative percent.
						if (number >= 1) {
							amountTitle = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": ";
						} else {
							amountTitle = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_debuff") + ": ";
						}
                        bonusString = amountTitle + ((number - 1) * 100) + "%";
                    } else {
                        // An effect that is not applied always shows a 0% bonus.
                        bonusString = CrusadersGameDataSet.Instance.GetTextDefineByKey("current_bonus") + ": 0%";
                    }
                }
            }
			return bonusString;
		}
	}
}
