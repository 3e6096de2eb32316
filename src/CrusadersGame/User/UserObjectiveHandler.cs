using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// The objective the user plays now and how often each objective was completed. Choosing an
	/// objective goes through the server; completing one is decided by the server at the reset,
	/// from the completion the client saved.
	/// </summary>
	public class UserObjectiveHandler : UserDataHandler
	{
		/// <summary>
		/// The user's record for one objective. Complete counts the times it was completed.
		/// </summary>
		public class ObjectiveStatusData
		{
			public int ObjectiveID;
			public int CampaignID;
			public int Complete;

			public ObjectiveStatusData()
			{
			}

			public ObjectiveStatusData(int objectiveID, int campaignID)
			{
				ObjectiveID = objectiveID;
				CampaignID = campaignID;
			}

			public ObjectiveStatusData(Dictionary<string, object> data)
			{
				ReadData(data);
			}

			public void ReadData(Dictionary<string, object> data)
			{
				if (data.ContainsKey("objective_id"))
					ObjectiveID = SafeRead.Int(data, "objective_id");
				if (data.ContainsKey("campaign_id"))
					CampaignID = SafeRead.Int(data, "campaign_id");
				if (data.ContainsKey("complete"))
					Complete = SafeRead.Int(data, "complete");
			}
		}

		protected List<ObjectiveStatusData> objectiveStatus = new List<ObjectiveStatusData>();
		private bool objectiveCompletedLocal;
		private bool dataChanged;

		public ObjectiveDef CurrentObjective;
		public CampaignDef CurrentCampaign;

		public UserObjectiveHandler(UserData parentUser) : base(parentUser) { }

		public List<ObjectiveStatusData> ObjectiveStatus
		{
			get { return objectiveStatus; }
		}

		/// <summary>
		/// Whether the current objective's complete conditions are met in this run.
		/// </summary>
		public bool ObjectiveCompletedLocal
		{
			get { return objectiveCompletedLocal; }
			set
			{
				if (value != objectiveCompletedLocal)
				{
					objectiveCompletedLocal = value;
					dataChanged = true;
					parentUser.isDirty = true;
				}
			}
		}

		/// <summary>
		/// Reads "objectives" (the status of each objective), "current_objective_id" (0 for none)
		/// and "objective_completed".
		/// </summary>
		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("objectives"))
			{
				objectiveStatus.Clear();
				foreach (Dictionary<string, object> status in SafeRead.ListDictStrObj(data, "objectives"))
				{
					objectiveStatus.Add(new ObjectiveStatusData(status));
				}
			}

			if (data.ContainsKey("current_objective_id"))
			{
				CurrentObjective = CrusadersGameDataSet.Instance.GetObjectiveDefByID(SafeRead.Int(data, "current_objective_id"));
				CurrentCampaign = CurrentObjective == null ? null : CurrentObjective.CampaignDef;
			}

			if (data.ContainsKey("objective_completed"))
				objectiveCompletedLocal = SafeRead.Bool(data, "objective_completed");
		}

		public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
		{
			if (!includeAllData && !dataChanged)
				return;

			allData.Add("objective_completed", objectiveCompletedLocal);
		}

		public override void SaveFinished(Dictionary<string, object> details)
		{
			dataChanged = false;
		}

		/// <summary>
		/// The complete conditions of the current objective are checked when an area unlocks or a
		/// hero levels up, and once when the game starts.
		/// </summary>
		public override void InitActive(CrusadersGameController controller)
		{
			parentUser.ActiveCampaignData.EventDispatcher.AreaUnlocked += AreaUnlocked;
			parentUser.ActiveCampaignData.EventDispatcher.HeroLeveled += HeroLeveled;
			UpdateObjectiveCompleted();
		}

		public override void ResetActive(CrusadersGameController controller)
		{
			parentUser.ActiveCampaignData.EventDispatcher.AreaUnlocked -= AreaUnlocked;
			parentUser.ActiveCampaignData.EventDispatcher.HeroLeveled -= HeroLeveled;
		}

		private void AreaUnlocked(ActiveCampaignData e, AreaLevel area)
		{
			UpdateObjectiveCompleted();
		}

		private void HeroLeveled(ActiveCampaignData e, Hero hero)
		{
			UpdateObjectiveCompleted();
		}

		private void UpdateObjectiveCompleted()
		{
			if (CurrentObjective != null)
				CurrentObjective.UpdateObjectiveCompleted();
		}

		/// <summary>
		/// The user's record of an objective; one never played gives a blank record.
		/// </summary>
		public ObjectiveStatusData GetObjectiveStatusByID(int objectiveID)
		{
			ObjectiveStatusData status = objectiveStatus.Find(s => s.ObjectiveID == objectiveID);
			if (status == null)
			{
				ObjectiveDef def = CrusadersGameDataSet.Instance.GetObjectiveDefByID(objectiveID);
				status = new ObjectiveStatusData(objectiveID, def == null ? 0 : def.CampaignID);
			}
			return status;
		}

		public int CountCompletedObjectives()
		{
			return objectiveStatus.FindAll(s => s.Complete > 0).Count;
		}

		/// <summary>
		/// An objective's record changed on the server ("update_objective_status" action).
		/// </summary>
		public void UpdateObjectiveStatusData(Dictionary<string, object> data)
		{
			int objectiveID = SafeRead.Int(data, "objective_id");
			ObjectiveStatusData status = objectiveStatus.Find(s => s.ObjectiveID == objectiveID);
			if (status == null)
			{
				status = GetObjectiveStatusByID(objectiveID);
				objectiveStatus.Add(status);
			}
			status.ReadData(data);
		}

		/// <summary>
		/// Makes the objective the current one on the server; on success it becomes the current
		/// objective here too, with a fresh completion and objective timer.
		/// </summary>
		public void SelectObjective(CampaignDef campaign, ObjectiveDef objective, Action<bool> callback)
		{
			ServerRequests.Instance.SetCurrentObjective(campaign.ID, objective.ID, (details) =>
			{
				bool success = details != null;
				if (success)
				{
					CurrentCampaign = campaign;
					CurrentObjective = objective;
					ObjectiveCompletedLocal = false;
					parentUser.StatHandler.ObjectivePreviouslyCompleted = false;
					parentUser.StatHandler.LastChooseObjectiveTime = parentUser.ServerReferenceTime;
					parentUser.ReadActions(details);
				}

				if (callback != null)
					callback(success);
			});
		}
	}
}
