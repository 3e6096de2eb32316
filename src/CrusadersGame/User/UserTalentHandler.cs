using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// The talent levels the user bought with idols. Each talent with a level adds its effects
	/// (scaled by level) to the campaign and switches on its features. Purchases and respecs go
	/// through the server, which also sends the new idol count.
	/// </summary>
	public class UserTalentHandler : UserDataHandler
	{
		protected Dictionary<int, int> talentLevels = new Dictionary<int, int>();
		protected Dictionary<int, List<Effect>> talentEffects = new Dictionary<int, List<Effect>>();
		protected int freeTalentRespecs;
		protected int respecCost;
		protected bool active;

		public UserTalentHandler(UserData parentUser) : base(parentUser) { }

		public int FreeTalentRespecs
		{
			get { return freeTalentRespecs; }
		}

		/// <summary>
		/// Reads "talents" (talent id to level), "free_talent_respecs" and "talent_respec_cost".
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("talents"))
			{
				talentLevels.Clear();
				Dictionary<string, object> levels = SafeRead.DictStrObj(data, "talents");
				foreach (string id in levels.Keys)
				{
					talentLevels[int.Parse(id)] = SafeRead.Int(levels, id);
				}
			}

			if (data.ContainsKey("free_talent_respecs"))
				freeTalentRespecs = SafeRead.Int(data, "free_talent_respecs");
			if (data.ContainsKey("talent_respec_cost"))
				respecCost = SafeRead.Int(data, "talent_respec_cost");
		}

		public override void InitActive(CrusadersGameController controller)
		{
			active = true;
			foreach (int id in talentLevels.Keys.ToList())
			{
				ApplyTalent(id);
			}
		}

		public override void ResetActive(CrusadersGameController controller)
		{
			foreach (int id in talentEffects.Keys.ToList())
			{
				RemoveTalent(id);
			}
			active = false;
		}

		public override void ResetData()
		{
			talentLevels.Clear();
		}

		public int GetTalentLevel(int talentID)
		{
			return talentLevels.ContainsKey(talentID) ? talentLevels[talentID] : 0;
		}

		/// <summary>
		/// True when a talent the user has a level in has this feature.
		/// </summary>
		public bool IsFeatureActive(string feature)
		{
			foreach (KeyValuePair<int, int> talent in talentLevels)
			{
				if (talent.Value <= 0)
					continue;

				TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talent.Key);
				if (def != null && def.Features.Contains(feature))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Each requirement of the talent with whether it is met (First) and its text (Second).
		/// "talent_level" needs another talent ("talent_id") at "level" or above; any other
		/// requirement counts as not met.
		/// </summary>
		public List<Pair<bool, string>> GetRequirementInfo(int talentID, int level)
		{
			List<Pair<bool, string>> result = new List<Pair<bool, string>>();
			TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talentID);
			if (def == null)
				return result;

			foreach (Dictionary<string, object> requirement in def.Requirements)
			{
				bool met = false;
				string text = requirement.ContainsKey("text") ? SafeRead.GetString(requirement, "text") : string.Empty;
				switch (SafeRead.GetString(requirement, "requirement"))
				{
					case "talent_level":
						met = GetTalentLevel(SafeRead.Int(requirement, "talent_id")) >= SafeRead.Int(requirement, "level");
						break;
				}
				result.Add(new Pair<bool, string>(met, text));
			}
			return result;
		}

		/// <summary>
		/// Whether the user can buy this level of the talent now: the level exists, the talent's
		/// tier area was completed, every requirement is met and the idols cover the cost.
		/// </summary>
		public bool IsLevelAvailable(int talentID, int level)
		{
			TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talentID);
			if (def == null)
				return false;
			if (def.NumLevels != null && level > def.NumLevels.Value)
				return false;
			if (def.GetRequiredArea() > parentUser.StatHandler.HighestAreaCompletedOverAllCampaigns)
				return false;
			if (GetRequirementInfo(talentID, level).Any(requirement => !requirement.First))
				return false;
			return parentUser.ResetCurrency >= def.GetCostToBuyLevel(level);
		}

		public void BuyTalent(int talentID, int level, Action<bool> callback)
		{
			if (!IsLevelAvailable(talentID, level))
			{
				if (callback != null)
					callback(false);
				return;
			}

			ServerRequests.Instance.BuyTalentLevel(talentID, level, (details) =>
			{
				bool success = details != null;
				if (success)
				{
					parentUser.ReadActions(details);

					talentLevels[talentID] = level;
					if (active)
					{
						ApplyTalent(talentID);
						TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talentID);
						parentUser.ActiveCampaignData.EventDispatcher.FireTalentLeveled(def);
					}
				}

				if (callback != null)
					callback(success);
			});
		}

		/// <summary>
		/// Idols a respec costs now; nothing while free respecs remain.
		/// </summary>
		public int GetRespecCost()
		{
			return freeTalentRespecs > 0 ? 0 : respecCost;
		}

		/// <summary>
		/// Takes back every talent level; the server returns the idols and counts the respec.
		/// </summary>
		public void RespecTalents(CrusadersGameController controller, Action<bool> callback)
		{
			ServerRequests.Instance.RespecTalents((details) =>
			{
				bool success = details != null;
				if (success)
				{
					foreach (int id in talentEffects.Keys.ToList())
					{
						RemoveTalent(id);
					}
					talentLevels.Clear();
					parentUser.ReadActions(details);
				}

				if (callback != null)
					callback(success);
			});
		}

		public void UpdateFreeRespecs(int freeRespecs)
		{
			freeTalentRespecs = freeRespecs;
		}

		/// <summary>
		/// Adds the talent's effects at its current level (replacing those of an earlier level)
		/// and switches its features on.
		/// </summary>
		protected void ApplyTalent(int talentID)
		{
			TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talentID);
			int level = GetTalentLevel(talentID);
			bool wasApplied = talentEffects.ContainsKey(talentID);
			RemoveTalentEffects(talentID);
			if (def == null || level <= 0)
				return;

			List<Effect> effects = new List<Effect>();
			foreach (Dictionary<string, object> effectData in def.Effects)
			{
				string effectString = SafeRead.GetString(effectData, "effect") + "," + def.EffectAmountAtLevel(effectData, level);
				Effect effect = new Effect(def, effectString);
				parentUser.ActiveCampaignData.AddEffect(effect, parentUser.ActiveCampaignData);
				effects.Add(effect);
			}
			talentEffects[talentID] = effects;

			if (!wasApplied)
			{
				parentUser.ActiveCampaignData.EventDispatcher.FireTalentActivated(def);
				foreach (string feature in def.Features)
				{
					parentUser.ActiveCampaignData.EventDispatcher.FireTalentFeatureActivated(feature);
				}
			}
			parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
		}

		protected void RemoveTalent(int talentID)
		{
			TalentDef def = CrusadersGameDataSet.Instance.GetTalentDefByID(talentID);
			RemoveTalentEffects(talentID);
			talentEffects.Remove(talentID);
			if (def == null)
				return;

			def.GetActiveEffectSource().RemoveActiveEffectHandlers();
			parentUser.ActiveCampaignData.EventDispatcher.FireTalentDeactivated(def);
			foreach (string feature in def.Features)
			{
				parentUser.ActiveCampaignData.EventDispatcher.FireTalentFeatureDeactivated(feature);
			}
			parentUser.ActiveCampaignData.DisplayValuesUpdated(true);
		}

		private void RemoveTalentEffects(int talentID)
		{
			if (!talentEffects.ContainsKey(talentID))
				return;

			foreach (Effect effect in talentEffects[talentID])
			{
				parentUser.ActiveCampaignData.RemoveEffect(effect);
			}
			talentEffects[talentID].Clear();
		}
	}
}
