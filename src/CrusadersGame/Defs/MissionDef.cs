/*
 * Holds one mission's definition, read from a details dictionary, together with the player's state
 * for that mission, which ReadUserData reads separately. ReadData fills the definition fields and
 * then derives the HighLevel, RequiredLevel, Dangerous and GearCheck flags from Properties.
 * AllDataLoaded turns the first reward entry into a cached graphic id, tooltip and disclaimer by
 * querying the shared CrusadersGameDataSet, so it has to run once the other definitions exist.
 * Timers are stored as seconds remaining at the moment ReadUserData ran, and ExpiresIn and
 * TimeToComplete subtract the seconds elapsed since then. Sort orders missions for display by
 * status, then rarity, duration and ID.
 */
using UnityEngine;
using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.User;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
	public class MissionDef : DataDef
	{
		/// <summary>
		/// Used by GetRewardGraphic only when the first reward has none of the graphic_id, buff_id,
		/// crafting_recipe_id or legendary_catalysts keys; it is looked up by the reward's "reward"
		/// string. A type with no entry here, such as "buff", "claim_crusader" or
		/// "crafting_materials", yields graphic 0.
		/// </summary>
		public static Dictionary<string, int> DEFAULT_REWARD_GRAPHICS = new Dictionary<string, int>
		{
			{ "enchantment", 5010 },
			{ "gold", 5012 },
			{ "red_rubies", 5016 },
			{ "chest", 5015 },
			{ "idols", 5014 },
			{ "gear_upgrade", 5011 },
			{ "crafting_recipe", 1 },
			{ "legendary_catalysts", 1 }
		};

		/// <summary>
		/// GetRewardString looks up text-define keys here by reward type. A type with no entry gets
		/// the literal "NO REWARD STRING" as its text.
		/// </summary>
		public static Dictionary<string, string> DEFAULT_REWARD_STRING_KEYS = new Dictionary<string, string>
		{
			{ "enchantment", "mission_enchantment_reward_string" },
			{ "gold", "mission_gold_reward_string" },
			{ "red_rubies", "mission_red_rubies_reward_string" },
			{ "chest", "mission_chest_reward_string" },
			{ "buff", "mission_buff_reward_string" },
			{ "idols", "mission_idols_reward_string" },
			{ "gear_upgrade", "mission_gear_upgrade_reward_string" },
			{ "claim_crusader", "mission_claim_crusader_reward_string" },

			{ "crafting_recipe", "mission_crafting_recipe_reward_string" },
			{ "crafting_materials", "mission_crafting_materials_reward_string" },
			{ "legendary_catalysts", "mission_legendary_catalysts_reward_string" }
		};

		/// <summary>
		/// "buff" has no entry because GetRewardTooltipString takes a buff's tooltip from its
		/// BuffDef description instead.
		/// </summary>
		public static Dictionary<string, string> DEFAULT_REWARD_TOOLTIP_STRING_KEYS = new Dictionary<string, string>
		{
			{ "enchantment", "mission_enchantment_reward_tooltip_string" },
			{ "gold", "mission_gold_reward_tooltip_string" },
			{ "red_rubies", "mission_red_rubies_reward_tooltip_string" },
			{ "chest", "mission_chest_reward_tooltip_string" },
			{ "idols", "mission_idols_reward_tooltip_string" },
			{ "gear_upgrade", "mission_gear_upgrade_reward_tooltip_string" },
			{ "claim_crusader", "mission_claim_crusader_reward_tooltip_string" },

			{ "crafting_recipe", "mission_crafting_recipe_reward_tooltip_string" },
			{ "crafting_materials", "mission_crafting_materials_reward_tooltip_string" },
			{ "legendary_catalysts", "mission_legendary_catalysts_reward_tooltip_string" },
		};

		/// <summary>
		/// Keyed by the same property names that ReadData turns into the GearCheck, Dangerous and
		/// HighLevel flags.
		/// </summary>
		public static Dictionary<string, int> DEFAULT_PROPERTY_GRAPHICS = new Dictionary<string, int>
		{
			{ "gear_check", 5018 },
			{ "dangerous", 1952 },
			{ "high_level", 1461 }
		};

		public static Dictionary<string, string> DEFAULT_PROPERTY_STRING_KEYS = new Dictionary<string, string>
		{
			{ "gear_check", "mission_dialog_gear_check_desc" },
			{ "dangerous", "mission_dialog_dangerous_desc" },
			{ "high_level", "mission_dialog_high_level_desc" }
		};

		public int GraphicID;

		public string Name = string.Empty;
		public string Description = string.Empty;
		public int Rarity;
		/// <summary>
		/// Defaults to 1 when the data has no "duration". Sort uses it to break ties, with shorter
		/// missions first.
		/// </summary>
		public int Duration = 1;
		/// <summary>
		/// The reward helpers read only the first entry; any further entries are ignored by this
		/// class.
		/// </summary>
		public List<Dictionary<string, object>> Rewards = new List<Dictionary<string, object>>();
		public int BaseSuccess;
		public int Slots;
		public List<string> RequiredTags = new List<string>();
		public Dictionary<string, object> Properties = new Dictionary<string, object>();

		public bool HighLevel;
		/// <summary>
		/// Stays -1 unless Properties supplies "required_level".
		/// </summary>
		public int RequiredLevel = -1;
		public bool Dangerous;
		public bool GearCheck;

		public int RewardGraphic;
		public string RewardToolTip = string.Empty;
		public string RewardDisclaimer = string.Empty;
		public List<Dictionary<string, object>> RewardedActions = new List<Dictionary<string, object>>();

		/// <summary>
		/// Active, Available, the timers and the crusader list are player state set by
		/// ReadUserData, not by ReadData.
		/// </summary>
		public bool Active;
		public bool Available;
		/// <summary>
		/// Seconds, taken from Utils.GetTimer() divided by 1000. The value 0 means user data was
		/// never read, and then both timer properties return -1.
		/// </summary>
		public long UserDataReadTime;
		public List<int> CrusadersOnMission = new List<int>();
		/// <summary>
		/// Seconds left until completion at the moment recorded in UserDataReadTime, not at the
		/// current time.
		/// </summary>
		private float timeRemaining;
		public float expireTime;
		public bool Successful;
		public int CompleteCount;

		public MissionDef() : base()
		{

		}

        public MissionDef(Dictionary<string, object> details)
            : base()
		{
			if (details != null)
				ReadData(details);
		}

		/// <summary>
		/// Rarity 1 maps to frame 0, 2 to frame 2 and 3 to frame 3. Any other value, including 0,
		/// also gives frame 0, so frame 1 is never returned.
		/// </summary>
		public int RarityFrame 
		{ 
			get
			{
				switch (Rarity)
				{
				case 1: return 0;
				case 2: return 2;
				case 3: return 3;
				default: return 0;
				}
			}
		}

		public bool ReadyToComplete
		{
			// Before any user data is read, TimeToComplete is -1, so this stays false.
			get { return Active && TimeToComplete == 0; }
		}

		/// <summary>
		/// Every key is optional, and an absent key leaves the field's current value. Calling
		/// ReadData a second time therefore merges the new data into the old.
		/// </summary>
		public override void ReadData(Dictionary<string, object> details)
		{
			if (details.ContainsKey("id"))
				ID = SafeRead.Int(details, "id");
			if (details.ContainsKey("name"))
				Name = SafeRead.GetString(details, "name");
			if (details.ContainsKey("description"))
				Description = SafeRead.GetString(details, "description");
			if (details.ContainsKey("rarity"))
				Rarity = SafeRead.Int(details, "rarity");

			if (details.ContainsKey("reward"))
				Rewards = SafeRead.ListDictStrObj(details, "reward");
			if (details.ContainsKey("duration"))
				Duration = SafeRead.Int(details, "duration");
			if (details.ContainsKey("base_success"))
				BaseSuccess = SafeRead.Int(details, "base_success");
			if (details.ContainsKey("slots"))
				Slots = SafeRead.Int(details, "slots");
			if (details.ContainsKey("required_tags"))
				RequiredTags = SafeRead.ListString(details, "required_tags");

			if (details.ContainsKey("properties"))
			{
                Properties = SafeRead.DictStrObj(details, "properties");
			}

			// These flags are read from Properties even when details had no "properties" key. In
			// that case the existing dictionary is used, which is empty on a new instance.
			if (Properties.ContainsKey("high_level"))
				HighLevel = SafeRead.Bool(Properties, "high_level");
			if (Properties.ContainsKey("required_level"))
				RequiredLevel = SafeRead.Int(Properties, "required_level");
			if (Properties.ContainsKey("dangerous"))
				Dangerous = SafeRead.Bool(Properties, "dangerous");
			if (Properties.ContainsKey("gear_check"))
                GearCheck = SafeRead.Bool(Properties, "gear_check");
		}

		/// <summary>
		/// Active is cleared first, so a mission whose data has no complete_timer counts as not in
		/// progress. Available is then set to the opposite of Active. The crusader list and expire
		/// time keep their old values when their keys are absent.
		/// </summary>
		public void ReadUserData(Dictionary<string, object> details)
		{
			Active = false;

			if (details.ContainsKey("complete_timer"))
			{
				timeRemaining = (float)SafeRead.Double(details, "complete_timer");
				Active = true;
			}
			if (details.ContainsKey("crusaders"))
				CrusadersOnMission = SafeRead.ListInt(details, "crusaders");
			if (details.ContainsKey("expires_in"))
				expireTime = SafeRead.Int(details, "expires_in");

			// This snapshot of the time is the reference point both timer properties measure
			// elapsed seconds from.
			UserDataReadTime = Utils.GetTimer()/1000;
			Available = !Active;
		}

		public long ExpiresIn
		{
			get
			{
				// Example: expires_in 600 read at second 1000; at second 1250 this returns max(0,
				// 600 - 250) = 350. The result never drops below 0.
				return UserDataReadTime <= 0 ? -1 : (long)Mathf.Max(0, expireTime - ((Utils.GetTimer()/1000) - UserDataReadTime));
			}
		}

        public long TimeToComplete
        {
            get
            {
                // Example: complete_timer 60 read at second 500; at second 530 this returns 30,
                // and from second 560 on it returns 0, which makes ReadyToComplete true for an
                // active mission.
                return UserDataReadTime <= 0 ? -1 : (long)Mathf.Max(0, timeRemaining - ((Utils.GetTimer() / 1000) - UserDataReadTime));
            }
        }

		/// <summary>
		/// Lower values sort first. A mission that is ready to complete is also Active, so that
		/// check has to come first. The value 0 happens only before ReadUserData has run, because
		/// afterwards exactly one of Available and Active is true.
		/// </summary>
		public int GetActiveSortValue()
		{
			if (ReadyToComplete) return 1;
			else if (Available) return 2;
			else if (Active) return 3;
			else return 0;
		}

		/// <summary>
		/// Comparison for List.Sort. When the status values are equal, both missions are in the
		/// same category. Two available missions put the higher rarity first: rarities 3 and 1 give
		/// -(3 - 1) = -2, so the rarity 3 mission leads. Otherwise the shorter duration comes
		/// first, and then the lower ID.
		/// </summary>
		public static int Sort(MissionDef def1, MissionDef def2)
		{
			int aval1 = def1.GetActiveSortValue();
			int aval2 = def2.GetActiveSortValue();

			if (aval1 != aval2)
				return aval1 - aval2;
			else
			{
				if (def1.Available && def1.Rarity != def2.Rarity)
				{
					return -(def1.Rarity - def2.Rarity);
				}
				else if (def1.Duration != def2.Duration)
					return def1.Duration - def2.Duration;
				else
					return def1.ID - def2.ID;
			}
		}

		/// <summary>
		/// Returns -1 when there are no rewards. The keys are checked in a fixed order: an explicit
		/// graphic_id wins over the buff, recipe and catalyst lookups, and DEFAULT_REWARD_GRAPHICS
		/// is the last fallback.
		/// </summary>
		private int GetRewardGraphic()
		{
            if (Rewards == null || Rewards.Count <= 0)
				return -1;

			Dictionary<string, object> reward = Rewards[0];

            if (reward.ContainsKey("graphic_id"))
            {
                return SafeRead.Int(reward, "graphic_id");
            }
            else if (reward.ContainsKey("buff_id"))
            {
                BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(reward, "buff_id"));
                return buffDef.Graphic;
            }
            else if (reward.ContainsKey("crafting_recipe_id"))
            {
                LootDef lootDef = CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(reward, "crafting_recipe_id"));
                return lootDef.Graphic;
            }
            else if (reward.ContainsKey("legendary_catalysts"))
            {
                return UserCraftingHandler.LegendaryCatalystDef.GraphicID;
            }
            else
            {
                string rewardString = SafeRead.GetString(reward, "reward");
                if (rewardString == "buff")
                {
                    Debug.Log("buff!");
                }
                return !DEFAULT_REWARD_GRAPHICS.ContainsKey(rewardString) ? 0 : DEFAULT_REWARD_GRAPHICS[rewardString];
            }
		}

		/// <summary>
		/// Fills the $(...) placeholders in a localized template from the first reward entry's
		/// fields. activeCampaign is used only in the gold case, for the bonus suffix.
		/// </summary>
		public string GetRewardString(ActiveCampaignData activeCampaign)
		{
            if (Rewards == null || Rewards.Count <= 0)
				return "[INVALID REWARD DATA]";

			Dictionary<string, object> reward = Rewards[0];
			string rewardName = SafeRead.GetString(reward, "reward");

			string rewardStr = !DEFAULT_REWARD_STRING_KEYS.ContainsKey(rewardName) ? "NO REWARD STRING" : CrusadersGameDataSet.Instance.GetTextDefineByKey(DEFAULT_REWARD_STRING_KEYS[rewardName]);

			HeroDef heroDef;
			switch(rewardName)
			{
			case "enchantment":
				rewardStr = rewardStr.Replace("$(amount)", Utils.FormatBigNumber(SafeRead.Double(reward, "enchantment")));
				break;
			case "gold":
				rewardStr = rewardStr.Replace("$(time)", Utils.FormatTime(SafeRead.Long(reward, "gold_time"), true, true));

				// Example: a multiplier of 1.25 gives (1.25 - 1) * 100 = 25, which replaces
				// $(percent) in the bonus text appended to the string. A multiplier of 1 or less
				// appends nothing.
				double goldRewardMultiplier = activeCampaign.UserData.MissionHandler.GoldRewardMultiplier;
				if(goldRewardMultiplier > 1)
				{
					string bonusText = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_gold_reward_string_bonus");
					bonusText = bonusText.Replace("$(percent)", "" + System.Math.Round((goldRewardMultiplier - 1) * 100));
					
					rewardStr += bonusText;
				}
				break;
			case "red_rubies":
				rewardStr = rewardStr.Replace("$(amount)", Utils.FormatBigNumber(SafeRead.Double(reward, "amount")));
				break;
			case "chest":
				ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(SafeRead.Int(reward, "chest_type_id"));
				rewardStr = rewardStr.Replace("$(chest_name)", chestType.Name);
				if (reward.ContainsKey("amount"))
				{
					rewardStr = rewardStr.Replace("$(amount)", Utils.FormatBigNumber(SafeRead.Double(reward, "amount")));
				}
				else
				{
					// Without an amount the placeholder is removed. The Trim below then strips the
					// leading or trailing whitespace this can leave.
					rewardStr = rewardStr.Replace("$(amount)", string.Empty);
				}
				rewardStr = rewardStr.Trim();
				break;
			case "buff":
				BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(reward, "buff_id"));
				rewardStr = rewardStr.Replace("$(buff_name)", buffDef.Name);
                rewardStr = rewardStr.Replace("$(duration)", Utils.FormatTime(SafeRead.Int(reward, "duration"), true, false));
				break;
			case "idols":
                // The larger of "min" and idol_percent percent of the player's TotalResetCurrency.
                // Example: total 2000 and idol_percent 5 give 100, which beats a min of 50.
                double amount = System.Math.Max(SafeRead.Double(reward, "min"), UserData.Instance.TotalResetCurrency * 0.01 * SafeRead.Double(reward, "idol_percent"));
				rewardStr = rewardStr.Replace("$(amount)", Utils.FormatBigNumber(amount));
				break;
			case "claim_crusader":
				int crusaderID = SafeRead.Int(reward, "crusader_id");
				heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(crusaderID);
				// Falls back to the text "Hero" when no hero definition matches the id.
				rewardStr = rewardStr.Replace("$(crusader_name)", heroDef == null ? "Hero" : heroDef.Name);
				break;
			case "gear_upgrade":
				heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(reward, "crusader_id"));
				rewardStr = rewardStr.Replace("$(crusader_name)", heroDef == null ? "Hero" : heroDef.Name);
				break;
			case "crafting_recipe":
				// A basics_unlock reward replaces the whole template with a different text define,
				// so no amount is shown.
				if(reward.ContainsKey("basics_unlock") && SafeRead.Bool(reward, "basics_unlock"))
				{
					rewardStr = CrusadersGameDataSet.Instance.GetTextDefineByKey("mission_basic_recipe_set_reward_string");
				}
				else{
					rewardStr = rewardStr.Replace("$(amount)", "" + SafeRead.Int(reward, "count"));
				}
				break;
			case "crafting_materials":
				if(reward.ContainsKey("crafting_material_id"))
				{
					// For a specific material, the template is replaced by the material's name
					// plus " x$(amount)", and the shared replacement below fills in the count.
					rewardStr = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(SafeRead.Int(reward, "crafting_material_id")).Name + " x$(amount)";
				}
				else if(reward.ContainsKey("max_rarity"))
				{
					// Appends a rarity range from the first rarity key up to RarityKeys[max_rarity
					// - 1]. Example: max_rarity 3 uses keys 0 and 2.
					rewardStr += "\n(" + CrusadersGameDataSet.Instance.GetTextDefineByKey(LootDef.RarityKeys[0]) + 
						" to " + CrusadersGameDataSet.Instance.GetTextDefineByKey(LootDef.RarityKeys[SafeRead.Int(reward, "max_rarity") - 1]) + " Rarity)";
				}
				rewardStr = rewardStr.Replace("$(amount)", "" + SafeRead.Int(reward, "amount"));
				break;
			case "legendary_catalysts":
				int amount_legendary_catalysts = SafeRead.Int(reward, "legendary_catalysts");
				rewardStr = rewardStr.Replace("$(amount)", "" + amount_legendary_catalysts);
				// The singular name is used only when the count is exactly 1; every other count,
				// including 0, gets the plural name.
				string legendary_catalyst_name = amount_legendary_catalysts == 1 ? UserCraftingHandler.LegendaryCatalystName : UserCraftingHandler.LegendaryCatalystsName;
				rewardStr = rewardStr.Replace("$(name)", legendary_catalyst_name);
                break;
			}

			return rewardStr;
		}

		/// <summary>
		/// Returns the literal "NO REWARD TOOLTIP" for a reward type that is neither "buff" nor
		/// listed in DEFAULT_REWARD_TOOLTIP_STRING_KEYS.
		/// </summary>
		private string GetRewardTooltipString()
		{
            if (Rewards == null || Rewards.Count <= 0)
				return "[INVALID REWARD DATA]";

			Dictionary<string, object> reward = Rewards[0];
			string rewardName = SafeRead.GetString(reward, "reward");
			string retStr;
			if (rewardName == "buff")
			{
				BuffDef buffDef = CrusadersGameDataSet.Instance.GetBuffDefByID(SafeRead.Int(reward, "buff_id"));
				retStr = buffDef.Description;
			}
			else
			{
				retStr = !DEFAULT_REWARD_TOOLTIP_STRING_KEYS.ContainsKey(rewardName) ? "NO REWARD TOOLTIP" : CrusadersGameDataSet.Instance.GetTextDefineByKey(DEFAULT_REWARD_TOOLTIP_STRING_KEYS[rewardName]);
			}

			return retStr;
		}
		
		/// <summary>
		/// Returns the reward entry's own "description" text, or an empty string when there are no
		/// rewards or the key is absent.
		/// </summary>
		private string GetRewardDisclaimer()
		{
            if (Rewards == null || Rewards.Count <= 0)
				return string.Empty;
			
			Dictionary<string, object> reward = Rewards[0];
			if(reward.ContainsKey("description"))
			{
				return SafeRead.GetString(reward, "description");
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Copies only definition fields and the cached reward values; player state such as Active,
		/// the timers and CrusadersOnMission keeps its defaults. The lists and dictionaries are
		/// assigned by reference, so the copy shares them with the source.
		/// </summary>
		public MissionDef Copy()
		{
			MissionDef copy = new MissionDef();
			copy.ID = ID;
			copy.Name = Name;
			copy.Description = Description;
			copy.GraphicID = GraphicID;
			copy.Rarity = Rarity;
			copy.Duration = Duration;
			copy.BaseSuccess = BaseSuccess;
			copy.Slots = Slots;
			copy.Rewards = Rewards;
			copy.RequiredTags = RequiredTags;
			copy.Properties = Properties;
			copy.HighLevel = HighLevel;
			copy.RequiredLevel = RequiredLevel;
			copy.Dangerous = Dangerous;
			copy.GearCheck = GearCheck;
			copy.RewardGraphic = RewardGraphic;
			copy.RewardToolTip = RewardToolTip;
			copy.RewardDisclaimer = RewardDisclaimer;
			copy.RewardedActions = RewardedActions;

			return copy;
		}

		/// <summary>
		/// Caches the derived reward values that Copy later carries over. ReadData has to have run
		/// first, and the data set has to hold the buff, loot and text definitions these lookups
		/// need.
		/// </summary>
		public override void AllDataLoaded ()
		{
			RewardGraphic = GetRewardGraphic();
			RewardToolTip = GetRewardTooltipString();
			RewardDisclaimer = GetRewardDisclaimer();
		}
	}
}
