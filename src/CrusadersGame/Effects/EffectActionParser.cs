/*
 * Turns a comma-separated effect string into an action kind plus parsed values, then builds the
 * matching game action when asked. The constructor splits the string, treats the first part as the
 * key and the rest as parameters, and picks the kind by comparing the key with fixed names. Keys
 * that carry a number are recognised only when a second part exists. GetAssociatedDef and
 * GetAction read back the stored kind, id, amount and parameters, so every later call reuses what
 * the constructor parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame.Actions;
using CrusadersGame.Abilities;
using CrusadersGame.Defs;
using Engine.Data;
using CrusadersGame.GameUtils;

namespace CrusadersGame.Effects
{
    public class EffectActionParser
    {
        public enum ActionType
        {
            None,
            UnlockAbility,
            UnlockFormationAbility,
            ResetWorld,
            GainGold,
            ClicksPerSecond,
            DamageEnemies,
            NextAbilityMultiplier,
            StackStormRider,
            FreezeEnemies,
            RegenPartyHealth,
            SecondsWorthOfPlay,
            SpendGold,
            DamageRandomEnemy,
            SwapCrusaders,
            SpawnMonsters,
            RotateSlotCrusaders,
            KillRandomCrusaders
        }

        /// <summary>
        /// Handed to the random-damage and swap actions; for ability-backed kinds it must be an
        /// AbilityDef, or GetAction yields null.
        /// </summary>
        private IEffectSource source;
        /// <summary>
        /// Stays None when no key matches, in which case GetAssociatedDef and GetAction both return
        /// null.
        /// </summary>
        private ActionType action = ActionType.None;
        private int defId;
        /// <summary>
        /// Defaults to 1 and is overwritten only by keys that parse their second part; the
        /// percent-style kinds divide it by 100 in GetAction.
        /// </summary>
        protected int amount = 1;
        /// <summary>
        /// Holds a List&lt;int&gt; only for RotateSlotCrusaders; otherwise it stays null.
        /// </summary>
        protected object generalParam;
        /// <summary>
        /// Every part after the key, unparsed; for example "swap_two_crusaders,3,5" gives
        /// ["3","5"].
        /// </summary>
        protected string[] actionParams;

        private string key;
        private Dictionary<string, object> effectData;

        public EffectActionParser(string effectString, IEffectSource source = null, Dictionary<string, object> effectData = null)
        {
            this.source = source;
            this.effectData = effectData;

            // Parts are not trimmed, so a key with surrounding spaces matches none of the names
            // below.
            string[] parts = effectString.Split(',');

            key = parts[0];
            actionParams = parts.Skip(1).ToArray();

            // A numeric key with no second part, such as a bare "gain_gold", leaves the action as
            // None; a non-numeric second part makes int.Parse throw.
            if (parts.Length > 1)
            {
                string second = parts[1];
                if (key == "unlock_ability")
                {
                    action = ActionType.UnlockAbility;
                    defId = int.Parse(second);
                }

                if (key == "unlock_formation_ability")
                {
                    action = ActionType.UnlockFormationAbility;
                    defId = int.Parse(second);
                }

                if (key == "gain_gold")
                {
                    action = ActionType.GainGold;
                    amount = int.Parse(second);
                }

                if (key == "spend_gold")
                {
                    action = ActionType.SpendGold;
                    amount = int.Parse(second);
                }

                // Prefix match, so any "seconds_worth_of_..." key lands here; GetAction later
                // inspects the full key to set the action's flags.
                if (key.IndexOf("seconds_worth_of_") == 0)
                {
                    action = ActionType.SecondsWorthOfPlay;
                    amount = int.Parse(second);
                }

                if (key == "instant_damage_random_enemy_for_percent_dps")
                {
                    action = ActionType.DamageRandomEnemy;
                    amount = int.Parse(second);
                }

                if (key == "spawn_monsters")
                {
                    action = ActionType.SpawnMonsters;
                    amount = int.Parse(second);
                }

                if (key == "rotate_slot_crusaders")
                {
                    action = ActionType.RotateSlotCrusaders;
                    // Parses every parameter, so "rotate_slot_crusaders,1,2,3" gives [1,2,3]; one
                    // non-numeric part throws.
                    generalParam = parts.Skip(1).Select(int.Parse).ToList();
                }

                if (key == "kill_random_crusaders")
                {
                    action = ActionType.KillRandomCrusaders;
                    amount = int.Parse(second);
                }
            }
            // These keys need no number and are checked whatever the part count; ResetWorld has no
            // case in GetAction, so it produces null there.
            if (key == "reset_world")
            {
                action = ActionType.ResetWorld;
            }
            if (key == "clicks_per_seconds")
            {
                action = ActionType.ClicksPerSecond;
            }
            if (key == "damage_enemies")
            {
                action = ActionType.DamageEnemies;
            }
            if (key == "next_ability_multiplier")
            {
                action = ActionType.NextAbilityMultiplier;
            }
            if (key == "stack_storm_rider")
            {
                action = ActionType.StackStormRider;
            }
            if (key == "freeze_enemies")
            {
                action = ActionType.FreezeEnemies;
            }
            if (key == "regen_party_health")
            {
                action = ActionType.RegenPartyHealth;
            }
            if (key == "swap_two_crusaders")
            {
                action = ActionType.SwapCrusaders;
            }
        }

        public ActionType Action { get { return action; } }

		/// <summary>
		/// Only the two unlock kinds map to a definition, looked up by the parsed defId; every
		/// other kind returns null.
		/// </summary>
		public DataDef GetAssociatedDef()
		{
			switch (action)
			{
				case ActionType.UnlockAbility:
					return CrusadersGameDataSet.Instance.GetAbilityDefByID(defId);
				case ActionType.UnlockFormationAbility:
					return CrusadersGameDataSet.Instance.GetFormationAbilityDefByID(defId);
			}

			return null;
		}

        /// <summary>
        /// Builds a new action on each call from the values parsed in the constructor.
        /// </summary>
        public GameAction GetAction(ActiveCampaignData activeCampaignData)
        {
            switch (action)
            {
                case ActionType.ClicksPerSecond:
                    return GetAbilityAction<ClicksPerSecondAbility>(activeCampaignData);
                case ActionType.DamageEnemies:
                    return GetAbilityAction<DamageEnemiesAbility>(activeCampaignData);
                case ActionType.NextAbilityMultiplier:
                    return GetAbilityAction<NextAbilityMultiplierAbility>(activeCampaignData);
                case ActionType.StackStormRider:
                    return GetAbilityAction<StackStormRiderAbility>(activeCampaignData);
                case ActionType.FreezeEnemies:
                    return GetAbilityAction<FreezeEnemiesAbility>(activeCampaignData);
                case ActionType.RegenPartyHealth:
                    return GetAbilityAction<RegenPartyHealthAbility>(activeCampaignData);
                case ActionType.SecondsWorthOfPlay:
                    // The third argument is false only for "seconds_worth_of_gold", and the fourth
                    // is true only for "seconds_worth_of_rewards".
                    return new SecondsWorthOfPlayAction(amount, true, key != "seconds_worth_of_gold", key == "seconds_worth_of_rewards", true);
                case ActionType.SpendGold:
                    // The amount is read as a percent, so "spend_gold,25" passes 0.25.
                    return new SpendGoldAction(((double)amount) / 100);
                case ActionType.DamageRandomEnemy:
                    return new DamageRandomEnemyAction(((double)amount) / 100, source);
                case ActionType.SwapCrusaders:
                    // Needs at least two parameters; a bare "swap_two_crusaders" makes indexing
                    // throw. Both are passed on as strings.
                    return new SwapCrusadersAction(source, actionParams[0], actionParams[1]);
                case ActionType.SpawnMonsters:
                    return new SpawnMonstersAction(amount);
                case ActionType.RotateSlotCrusaders:
					// Falls back to an empty list when generalParam is not a List<int>.
					return new RotateSlotCrusadersAction(generalParam is List<int> ? (List<int>)generalParam : new List<int>());
                case ActionType.KillRandomCrusaders:
                    return new KillRandomCrusadersAction(amount);
            }
            return null;
        }

        /// <summary>
        /// Returns null unless the source is an AbilityDef; otherwise it creates a fresh T,
        /// resolves the owning Hero from the same source and initialises the ability with the
        /// campaign, definition and hero.
        /// </summary>
        private GameAction GetAbilityAction<T>(ActiveCampaignData activeCampaign) where T : Ability, new()
        {
            AbilityDef sourceAbility = source as AbilityDef;
            if (sourceAbility == null)
            {
                return null;
            }

            var ability = new T();
            Hero parent = CrusadersObjects.GetThisAs<Hero>((ICrusadersObject)source);
            ability.Init(activeCampaign, sourceAbility, parent);
            return ability;
        }
    }
}
