using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.GameScreen;
using CrusadersGame.User;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// A campaign: its game changes, its areas (which repeat in order as the levels go up), the
	/// objectives played in it and the requirements to show it.
	/// </summary>
	public class CampaignDef : DataDef
	{
		public string Name = string.Empty;
		public string Description = string.Empty;
		public int GraphicID;
		/// <summary>
		/// The special event this campaign belongs to, if any.
		/// </summary>
		public int? EventID;
		public List<Dictionary<string, object>> GameChanges = new List<Dictionary<string, object>>();
		public List<Dictionary<string, object>> Requirements = new List<Dictionary<string, object>>();

		/// <summary>
		/// The campaign's areas in id order. Linked in AllDataLoaded.
		/// </summary>
		public List<AreaDef> Areas = new List<AreaDef>();
		/// <summary>
		/// The objectives of this campaign in campaign order. Linked in AllDataLoaded.
		/// </summary>
		public List<ObjectiveDef> Objectives = new List<ObjectiveDef>();

		/// <summary>
		/// Area levels built so far for the running campaign; they keep quest progress, so one
		/// level always gives the same AreaLevel until ResetAreas.
		/// </summary>
		private Dictionary<int, AreaLevel> areaLevels = new Dictionary<int, AreaLevel>();

		public CampaignDef() : base(null) { }

		public CampaignDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("description"))
				Description = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "description"));
			if (data.ContainsKey("graphic_id"))
				GraphicID = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("event_id"))
				EventID = SafeRead.Int(data, "event_id");
			if (data.ContainsKey("game_changes"))
				GameChanges = SafeRead.ListDictStrObj(data, "game_changes");
			if (data.ContainsKey("requirements"))
				Requirements = SafeRead.ListDictStrObj(data, "requirements");
		}

		public override void AllDataLoaded()
		{
			Areas = CrusadersGameDataSet.Instance.AreaDefines.FindAll(area => area.CampaignID == ID);
			Areas.Sort((a, b) => a.ID.CompareTo(b.ID));

			Objectives = CrusadersGameDataSet.Instance.ObjectiveDefines.FindAll(objective => objective.CampaignID == ID);
			Objectives.Sort((a, b) => a.CampaignOrder.CompareTo(b.CampaignOrder));
		}

		/// <summary>
		/// The area level for a level of this campaign, or null below level 1. Level L plays area
		/// number ((L - 1) mod area count) + 1, as changed by the campaign's rules.
		/// </summary>
		public AreaLevel GetAreaByLevel(ActiveCampaignData activeCampaign, int level)
		{
			if (level < 1 || Areas.Count == 0)
				return null;

			if (!areaLevels.ContainsKey(level))
			{
				int area = ((level - 1) % Areas.Count) + 1;
				AreaDef def = Areas[area - 1];
				if (activeCampaign.CurrentRules != null)
					def = activeCampaign.CurrentRules.GetRulesArea(level, area, def);

				areaLevels[level] = new AreaLevel(activeCampaign, def, level, area);
			}

			return areaLevels[level];
		}

		/// <summary>
		/// Forgets the area levels of the last run, so a new run starts with fresh quests.
		/// </summary>
		public void ResetAreas()
		{
			areaLevels.Clear();
		}

		/// <summary>
		/// Hands each objective of this campaign its status from the user's list; objectives not
		/// in the list get a blank status.
		/// </summary>
		public void SetObjectiveCompleteness(List<UserObjectiveHandler.ObjectiveStatusData> objectiveStatus)
		{
			foreach (ObjectiveDef objective in Objectives)
			{
				UserObjectiveHandler.ObjectiveStatusData status = objectiveStatus.Find(s => s.ObjectiveID == objective.ID);
				objective.ObjectiveStatus = status ?? new UserObjectiveHandler.ObjectiveStatusData(objective.ID, ID);
			}
		}

		/// <summary>
		/// True when every requirement is met. The only requirement is "objective_complete"
		/// with an "objective_id" that the user has completed at least once; any other
		/// requirement is not met.
		/// </summary>
		public bool CheckRequirements()
		{
			foreach (Dictionary<string, object> requirement in Requirements)
			{
				switch (SafeRead.GetString(requirement, "requirement"))
				{
					case "objective_complete":
						if (UserData.Instance.ObjectiveHandler.GetObjectiveStatusByID(SafeRead.Int(requirement, "objective_id")).Complete == 0)
							return false;
						break;
					default:
						return false;
				}
			}
			return true;
		}
	}
}
