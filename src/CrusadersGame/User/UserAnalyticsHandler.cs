/*
 * Turns game activity into named analytics events sent through
 * ServerRequests.Instance.ReportAnalytics, and supplies the common account properties for the
 * analytics API's callback. Boss fights are tracked as a start/end pair: area-changed, completed
 * and failed notifications from the campaign's event dispatcher open and close a play, and state
 * shared across those handlers (play id, end-sent flag, skills used, attempt count) links the two
 * events. Economy events share one path that builds a readable resources summary plus signed
 * per-currency changes. Each payload builder clears and refills a dictionary held in a field, so
 * the same instance comes back on every call of that builder.
 */
namespace CrusadersGame.User
{
	using CrusadersGame.Defs;
	using CrusadersGame.GameScreen;
	using CrusadersGame.SpecialEvent;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Engine.Utilities;

	public class UserAnalyticsHandler : UserDataHandler
	{
		/// <summary>
		/// Shared by both ad payload builders, so an ad start and an ad end fill the same
		/// dictionary instance.
		/// </summary>
		private Dictionary<string, object> adDetails = new Dictionary<string, object>();
		/// <summary>
		/// Starts true, so end-of-fight notifications are ignored until a boss fight has been
		/// started and this is set to false.
		/// </summary>
		private bool endSent = true;
		private string playGuid = null;
		/// <summary>
		/// Accumulates "Name(ID); " for each ability activated since the last boss-fight start, and
		/// is reported as skills_used when the fight ends.
		/// </summary>
		private string skills = string.Empty;
		private Dictionary<string, object> playStartsEventData = new Dictionary<string, object>();
		private Dictionary<string, object> playEndsEventData = new Dictionary<string, object>();
		private Dictionary<string, object> missionPlayStartsEventData = new Dictionary<string, object>();
		private Dictionary<string, object> missionPlayEndsEventData = new Dictionary<string, object>();
		/// <summary>
		/// Area level of the most recent boss-fight start. It is used to count retries at the same
		/// boss and to detect a retreat to a lower area.
		/// </summary>
		private int lastBossArea;
		/// <summary>
		/// Number of fight starts at lastBossArea. It restarts at 1 when a fight begins at a
		/// different area.
		/// </summary>
		private int location_attempts;
		
		public UserAnalyticsHandler(UserData parentUser) : base(parentUser)
		{
			// Registers GetCommonProps as the callback from which the analytics API gets its
			// common properties.
			KongregateAPI.GetAPI().Analytics.SetCommonPropsCallback(this.GetCommonProps);
		}

		/// <summary>
		/// Subscribes the boss-fight tracking handlers to the active campaign's dispatcher.
		/// ResetActive removes the same four handlers, so the two calls must stay paired or a
		/// handler would fire twice.
		/// </summary>
		public override void InitActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			base.InitActive(controller);
			controller.ActiveCampaignData.EventDispatcher.AbilityActivated += this.SkillUsed;
			controller.ActiveCampaignData.EventDispatcher.AreaChanged += this.AreaChangedEvent;
			controller.ActiveCampaignData.EventDispatcher.AreaCompleted += this.AreaCompletedEvent;
			controller.ActiveCampaignData.EventDispatcher.AreaFailed += this.AreaFailedEvent;
		}

		public override void ResetActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			base.ResetActive(controller);
			controller.ActiveCampaignData.EventDispatcher.AbilityActivated -= this.SkillUsed;
			controller.ActiveCampaignData.EventDispatcher.AreaChanged -= this.AreaChangedEvent;
			controller.ActiveCampaignData.EventDispatcher.AreaCompleted -= this.AreaCompletedEvent;
			controller.ActiveCampaignData.EventDispatcher.AreaFailed -= this.AreaFailedEvent;
		}

		public void SendInAppMessageReadyAction()
		{
		}

		public void SendPrestigeEvent(Dictionary<string, object> prestigeData)
		{
			ServerRequests.Instance.ReportAnalytics("play_prestige", this.GetKongPrestigeEventData(prestigeData));
		}

		public void SendTutorialStepEndEvent(Dictionary<string, object> tutorialData)
		{
			ServerRequests.Instance.ReportAnalytics("tutorial_step_ends", tutorialData);
		}

		public void SendMissionStartedEvent(MissionDef mission)
		{
			ServerRequests.Instance.ReportAnalytics("play_starts", this.GetMissionStartedEventData(mission));
		}

		public void SendMissionCompletedEvent(MissionDef mission)
		{
			ServerRequests.Instance.ReportAnalytics("play_ends", this.GetMissionCompletedEventData(mission));
		}

		public void SendStartBossFightEvent()
		{
			ServerRequests.Instance.ReportAnalytics("play_starts", this.GetStartBossBattleEventData());
		}

		public void SendEndBossFightEvent(string end_type)
		{
			// The flag stops duplicate or orphan end events, for example a failure after a win was
			// already reported, or a failure when no fight was started.
			if (!this.endSent)
			{
				ServerRequests.Instance.ReportAnalytics("play_ends", this.GetEndBossBattleEventData(end_type));
			}
		}

		public void SendEconomyTransactionsEvent(string type, string context, int regularJeweledChestsChange = 0, int rubiesChange = 0, int idolsChange = 0, int eventJeweledChestsChange = 0)
		{
			// The summary string and the raw per-currency numbers both travel in the payload. The
			// summary is for reading, and the numbers are for aggregation.
			string resourcesSummary = this.GetResourcesSummary(regularJeweledChestsChange, rubiesChange, idolsChange, eventJeweledChestsChange);
			ServerRequests.Instance.ReportAnalytics("economy_transactions", this.GetKongEconomyTransactionsEventData(type, resourcesSummary, context, regularJeweledChestsChange, rubiesChange, idolsChange, eventJeweledChestsChange));
		}

		/// <summary>
		/// Builds a comma-separated text of every non-zero change, with a "+" before positive
		/// values and plural endings when the absolute value is not 1. For example, chests 2 and
		/// rubies -1 give "+2 Normal Jeweled Chests,-1 Ruby". If all values are zero, the result is
		/// the empty string.
		/// </summary>
		private string GetResourcesSummary(int regularJeweledChestsChange, int rubiesChange, int idolsChange, int eventJeweledChestsChange)
		{
			string summary = string.Empty;
			string separator = string.Empty;
			if (regularJeweledChestsChange != 0)
			{
				summary = string.Concat(new object[]
				{
					summary,
					separator,
					(regularJeweledChestsChange <= 0) ? string.Empty : "+",
					regularJeweledChestsChange,
					" Normal Jeweled Chest",
					(Math.Abs(regularJeweledChestsChange) != 1) ? "s" : string.Empty
				});
				// The separator becomes "," only after the first entry, so the text never starts
				// with a comma.
				separator = ",";
			}
			if (rubiesChange != 0)
			{
				summary = string.Concat(new object[]
				{
					summary,
					separator,
					(rubiesChange <= 0) ? string.Empty : "+",
					rubiesChange,
					" Rub",
					(Math.Abs(rubiesChange) != 1) ? "ies" : "y"
				});
				separator = ",";
			}
			if (idolsChange != 0)
			{
				summary = string.Concat(new object[]
				{
					summary,
					separator,
					(idolsChange <= 0) ? string.Empty : "+",
					idolsChange,
					" Idol",
					(Math.Abs(idolsChange) != 1) ? "s" : string.Empty
				});
				separator = ",";
			}
			if (eventJeweledChestsChange != 0)
			{
				summary = string.Concat(new object[]
				{
					summary,
					separator,
					(eventJeweledChestsChange <= 0) ? string.Empty : "+",
					eventJeweledChestsChange,
					" Event Jeweled Chest",
					(Math.Abs(eventJeweledChestsChange) != 1) ? "s" : string.Empty
				});
				separator = ",";
			}
			return summary;
		}

		public void SendJeweledChestFound(int chests, string context)
		{
			this.SendEconomyTransactionsEvent("Normal Jeweled Chest Found", context, chests, 0, 0, 0);
		}

		/// <summary>
		/// For a premium purchase the type becomes "Normal Jeweled Chest IAP" and the ruby change
		/// is reported as 0 whatever rubyChange holds. Otherwise the type is "Purchase With Rubies"
		/// and the ruby change is passed through.
		/// </summary>
		public void SendNormalJeweledChestBought(int rubyChange, int chestChange, string context, bool premium = false)
		{
			this.SendEconomyTransactionsEvent("Normal Jeweled Chest " + ((!premium) ? "Purchase With Rubies" : "IAP"), context, chestChange, (!premium) ? rubyChange : 0, 0, 0);
		}

		public void SendPackageDealBought(string packName, int chestChange, string context)
		{
			this.SendEconomyTransactionsEvent(packName + " IAP", context, chestChange, 0, 0, 0);
		}

		public void SendJeweledChestOpened(int chestChange, string context)
		{
			this.SendEconomyTransactionsEvent("Open Normal Jeweled Chest", context, chestChange, 0, 0, 0);
		}

		public void SendEventJeweledChestBought(int chestChange, string context, bool premium = false)
		{
			// Stays "Unknown Event" when no event currently allows premium chest purchases.
			string analyticsPurchaseName = "Unknown Event";
			if (this.parentUser.SpecialEvents.Events.Count > 0)
			{
				// Every event is checked and each match overwrites the name, so when several
				// events qualify, the last one in the list wins.
				foreach (SpecialEventHandler specialEventHandler in this.parentUser.SpecialEvents.Events)
				{
					if (specialEventHandler.PurchasesTimeLeft > 0L && specialEventHandler.AllowPremiumChestPurchase && specialEventHandler.PremiumChestTypeID > 0)
					{
						DateTime utcNow = DateTime.UtcNow;
						// Appends the current UTC month and year, formatted by the "MMMM yyyy"
						// pattern under the current culture, to the event's analytics name.
						analyticsPurchaseName = specialEventHandler.AnalyticsName + " - " + string.Format("{0:MMMM yyyy}", utcNow);
					}
				}
			}
			// Only the event-chest change is passed, so the other three currencies report 0 in the
			// summary and the payload.
			this.SendEconomyTransactionsEvent("Event Jeweled Chest " + ((!premium) ? "Purchase With Event Tokens" : "IAP") + " - " + analyticsPurchaseName, context, 0, 0, 0, chestChange);
		}

		public void SendEventJeweledChestOpened(int chestChange, string context)
		{
			this.SendEconomyTransactionsEvent("Open Event Jeweled Chest", context, 0, 0, 0, chestChange);
		}

		public void SendDailyQuestCompleted(int rubies, string context)
		{
			this.SendEconomyTransactionsEvent("Daily Quest Complete", context, 0, rubies, 0, 0);
		}

		public void SendPrestigeSummary(int rubies, int idols, int eventChests, string context)
		{
			this.SendEconomyTransactionsEvent("Prestige Reward", context, 0, rubies, idols, eventChests);
		}

		public void SendTalentPurchased(string name, int idolsDiff, string context)
		{
			this.SendEconomyTransactionsEvent("Talent Purchase - " + name, context, 0, 0, idolsDiff, 0);
		}

		public void SendTalentRespec(int idolsDiff, string context)
		{
			this.SendEconomyTransactionsEvent("Talent Respec", context, 0, 0, idolsDiff, 0);
		}

		public void SendAdStartEvent(string context)
		{
			ServerRequests.Instance.ReportAnalytics("ad_start", this.GetAdStartedEventData("rewarded video", context, true));
		}

		public void SendAdEndEvent(string context)
		{
			ServerRequests.Instance.ReportAnalytics("ad_end", this.GetAdEndedEventData(context, "rewarded video", context));
		}

		protected Dictionary<string, object> GetKongPrestigeEventData(Dictionary<string, object> prestigeData)
		{
			// Every field is read from the "reset_details" sub-dictionary of the server's prestige
			// response.
			Dictionary<string, object> dictStrObj = SafeRead.DictStrObj(prestigeData, "reset_details");
			CampaignDef campaignDefByID = CrusadersGameDataSet.Instance.GetCampaignDefByID(SafeRead.Int(dictStrObj, "campaign_id"));
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary["type"] = "Campaign " + campaignDefByID.ID;
			// type_id and goal stay null when no objective definition is found for the id.
			dictionary["type_id"] = null;
			dictionary["goal"] = null;
			dictionary["max_progress"] = SafeRead.Int(dictStrObj, "highest_area_unlocked");
			dictionary["goal_complete"] = SafeRead.Bool(dictStrObj, "objective_completed");
			dictionary["soft_currency_2_change"] = 0;
			UnityEngine.Debug.Log("----- Kong Prestige Event: Goal = " + dictionary["goal"]);
			ObjectiveDef objectiveDefByID = CrusadersGameDataSet.Instance.GetObjectiveDefByID(SafeRead.Int(dictStrObj, "objective_id"));
			if (objectiveDefByID != null)
			{
				// Free-play objectives report type_id 0, and other objectives report their order
				// within the campaign.
				if (objectiveDefByID.IsFreePlay)
				{
					dictionary["type_id"] = 0;
				}
				else
				{
					dictionary["type_id"] = objectiveDefByID.CampaignOrder;
				}
				dictionary["goal"] = objectiveDefByID.Description;
			}
			// The ruby reward sits three levels deep (objective_details, objective_rewards,
			// red_rubies). Each level is checked, and soft_currency_2_change stays 0 if any level
			// is absent.
			if (dictStrObj.ContainsKey("objective_details"))
			{
				Dictionary<string, object> dictStrObj2 = SafeRead.DictStrObj(dictStrObj, "objective_details");
				if (dictStrObj2.ContainsKey("objective_rewards"))
				{
					Dictionary<string, object> dictStrObj3 = SafeRead.DictStrObj(dictStrObj2, "objective_rewards");
					if (dictStrObj3.ContainsKey("red_rubies"))
					{
						dictionary["soft_currency_2_change"] = SafeRead.Int(dictStrObj3, "red_rubies");
					}
				}
			}
			Dictionary<string, object> dictStrObj4 = SafeRead.DictStrObj(dictStrObj, "rewards");
			// Idols from the reset's "rewards" block become soft_currency_3_change, or 0 when no
			// idols key is present.
			dictionary["soft_currency_3_change"] = ((!dictStrObj4.ContainsKey("idols")) ? 0 : SafeRead.Int(dictStrObj4, "idols"));
			return dictionary;
		}

		protected Dictionary<string, object> GetKongEconomyTransactionsEventData(string type, string resourcesSummary, string context, int regularJeweledChestsChange, int rubiesChange, int idolsChange, int eventJeweledChestsChange)
		{
			// Maps game currencies onto generic slots: regular jeweled chests to soft_currency,
			// rubies to soft_currency_2, idols to soft_currency_3, and event jeweled chests to
			// event_currency. GetCommonProps and the prestige payload use the same mapping.
			return new Dictionary<string, object>
			{
				{
					"type",
					type
				},
				{
					"resources_summary",
					resourcesSummary
				},
				{
					"soft_currency_change",
					regularJeweledChestsChange
				},
				{
					"soft_currency_2_change",
					rubiesChange
				},
				{
					"soft_currency_3_change",
					idolsChange
				},
				{
					"event_currency_change",
					eventJeweledChestsChange
				},
				{
					"context_of_offer",
					context
				}
			};
		}

		public Dictionary<string, object> GetCommonProps()
		{
			UserData parentUser = this.parentUser;
			CampaignDef campaignDef = null;
			ObjectiveDef objectiveDef = null;
			if (parentUser.ActiveCampaignData != null)
			{
				campaignDef = parentUser.ActiveCampaignData.CampaignDef;
				objectiveDef = parentUser.ActiveCampaignData.CurrentObjective;
			}
			// During a reset there may be no active campaign, so the campaign and objective are
			// taken from the objective in effect before the reset.
			if (campaignDef == null && parentUser.ResetHandler.Resetting)
			{
				objectiveDef = parentUser.ResetHandler.CurrentResetInfo.ObjectiveBeforeReset;
				campaignDef = objectiveDef.CampaignDef;
			}
			return new Dictionary<string, object>
			{
				{
					"soft_currency_balance",
					parentUser.ChestHandler.RareLootChests
				},
				{
					"soft_currency_bought",
					parentUser.StatHandler.RareChestsBoughtPremium
				},
				{
					"soft_currency_spent",
					parentUser.StatHandler.RareChestsOpened
				},
				{
					"soft_currency_earned",
					parentUser.ChestHandler.RareLootChests + parentUser.StatHandler.RareChestsOpened - parentUser.StatHandler.RareChestsBoughtPremium
				},
				{
					"soft_currency_2_balance",
					parentUser.RedRubies
				},
				{
					"soft_currency_2_spent",
					parentUser.RedRubiesSpent
				},
				{
					"soft_currency_2_earned",
					parentUser.RedRubies + parentUser.RedRubiesSpent
				},
				{
					"soft_currency_3_balance",
					parentUser.ResetCurrency
				},
				{
					"soft_currency_3_spent",
					parentUser.ResetCurrencySpent
				},
				{
					"soft_currency_3_earned",
					parentUser.ResetCurrency + parentUser.ResetCurrencySpent
				},
				{
					"soft_currency_4_balance",
					parentUser.ChestHandler.TotalNormalChestCount
				},
				{
					"soft_currency_4_spent",
					parentUser.ChestHandler.TotalNormalChestsOpenedCount
				},
				{
					"soft_currency_4_earned",
					parentUser.ChestHandler.TotalNormalChestCount + parentUser.ChestHandler.TotalNormalChestsOpenedCount
				},
				{
					"event_currency_balance",
					parentUser.ChestHandler.GenericRareChestsCount
				},
				{
					"event_currency_bought",
					parentUser.StatHandler.RareGenericChestsBoughtPremium
				},
				{
					"event_currency_spent",
					parentUser.ChestHandler.GenericRareChestsOpenedCount
				},
				{
					"event_currency_earned",
					parentUser.ChestHandler.GenericRareChestsCount + parentUser.ChestHandler.GenericRareChestsOpenedCount - parentUser.StatHandler.RareGenericChestsBoughtPremium
				},
				{
					"num_prestige",
					parentUser.StatHandler.Resets
				},
				{
					"num_objectives",
					parentUser.ObjectiveHandler.CountCompletedObjectives()
				},
				{
					"max_level",
					parentUser.StatHandler.HighestAreaCompletedOverAllCampaigns
				},
				{
					"hours_since_last_prestige",
					parentUser.StatHandler.SecondsSinceReset / 3600
				},
				{
					"current_campaign",
					(campaignDef != null) ? ("Campaign " + campaignDef.ID) : "None"
				},
				{
					"current_mission",
					(objectiveDef != null) ? objectiveDef.CampaignOrder : -1
				},
				{
					"current_location",
					parentUser.AnalyticsAreaLevel
				},
				{
					"num_upgrades",
					parentUser.StatHandler.HeroUpgradesPurchasedThisReset
				}
			};
		}

		/// <summary>
		/// A fight starts when the player enters a boss area that is also the highest available
		/// area, that is, the boss's first encounter at the frontier. Moving below the area where
		/// the last fight started, while a fight is open, ends it as a retreat.
		/// </summary>
		private void AreaChangedEvent(ActiveCampaignData acd, AreaLevel area)
		{
			int highestAvailableAreaLevel = acd.HighestAvailableAreaLevel;
			if (area.AreaDef.IsBossArea && highestAvailableAreaLevel == area.Level)
			{
				this.SendStartBossFightEvent();
			}
			else if (!this.endSent && area.Level < this.lastBossArea && this.playGuid != string.Empty)
			{
				this.SendEndBossFightEvent("retreat");
			}
		}

		private void AreaCompletedEvent(ActiveCampaignData acd, AreaLevel area, int unlockedAreas)
		{
			// This runs for every completed area, not only boss areas. Only the endSent flag
			// inside SendEndBossFightEvent stops extra "win" events.
			if (this.playGuid != string.Empty)
			{
				this.SendEndBossFightEvent("win");
			}
		}

		private void AreaFailedEvent(ActiveCampaignData acd, AreaLevel area)
		{
			this.SendEndBossFightEvent("lose");
		}

		private void SkillUsed(ActiveCampaignData acd, AbilityDef ability)
		{
			// Abilities are recorded only while this handler is subscribed. The string is cleared
			// at each fight start, so it covers abilities since the last start.
			this.skills = this.skills + ability.Name + "(" + ability.ID + "); ";
		}

		/// <summary>
		/// Opens a new play. It marks the end as not yet sent, issues a fresh play id, clears the
		/// recorded skills, and updates the attempt counter.
		/// </summary>
		private Dictionary<string, object> GetStartBossBattleEventData()
		{
			this.endSent = false;
			this.playGuid = Guid.NewGuid().ToString();
			this.skills = string.Empty;
			this.playStartsEventData.Clear();
			this.playStartsEventData["mode"] = "Campaign";
			this.playStartsEventData["play_id"] = this.playGuid;
			if (this.parentUser.ActiveCampaignData != null)
			{
				if (this.parentUser.ActiveCampaignData.CampaignDef.EventID != null)
				{
					// Campaigns with an event id are reported as event campaigns. Otherwise the
					// mode stays "Campaign".
					this.playStartsEventData["mode"] = "Event Campaign";
				}
				// The counter resets only when the fight is at a different area than the previous
				// start. Retries at the same area keep counting up: three starts at area 50 give
				// 1, 2, 3, and then a start at area 100 gives 1.
				if (this.parentUser.ActiveCampaignData.CurrentAreaLevel != this.lastBossArea)
				{
					this.location_attempts = 0;
				}
			}
			this.location_attempts++;
			// Without an active campaign, no reset of the counter happens and the remembered area
			// becomes 0.
			this.lastBossArea = ((this.parentUser.ActiveCampaignData == null) ? 0 : this.parentUser.ActiveCampaignData.CurrentAreaLevel);
			return this.playStartsEventData;
		}

		private Dictionary<string, object> GetEndBossBattleEventData(string end_type)
		{
			// Marks the fight closed before the payload is built, so any later end notification
			// for this fight is dropped.
			this.endSent = true;
			this.playEndsEventData.Clear();
			this.playEndsEventData["mode"] = "Campaign";
			if (this.parentUser.ActiveCampaignData != null)
			{
				if (this.parentUser.ActiveCampaignData.CampaignDef.EventID != null)
				{
					this.playEndsEventData["mode"] = "Event Campaign";
				}
			}
			this.playEndsEventData["play_id"] = this.playGuid;
			this.playEndsEventData["location_attempts"] = this.location_attempts;
			this.playEndsEventData["end_type"] = end_type;
			this.playEndsEventData["skills_used"] = this.skills;
			// Clearing the id marks that no fight is open, which AreaChangedEvent and
			// AreaCompletedEvent check. The id is read into the payload before this line clears
			// it.
			this.playGuid = string.Empty;
			return this.playEndsEventData;
		}

		private Dictionary<string, object> GetMissionStartedEventData(MissionDef def)
		{
			this.missionPlayStartsEventData.Clear();
			// Missions use their definition id as play_id, so a start and end pair for the same
			// mission share an id.
			this.missionPlayStartsEventData["play_id"] = def.ID;
			this.missionPlayStartsEventData["mode"] = "Mission - ID:" + def.ID;
			return this.missionPlayStartsEventData;
		}

		private Dictionary<string, object> GetMissionCompletedEventData(MissionDef def)
		{
			this.missionPlayEndsEventData.Clear();
			this.missionPlayEndsEventData["play_id"] = def.ID;
			this.missionPlayEndsEventData["mode"] = "Mission - ID:" + def.ID;
			// Resolves each hero id on the mission to its hero so the mission odds can be computed
			// for that exact crew.
			List<Hero> crusaders = def.CrusadersOnMission.Select((int hid) => this.parentUser.HeroHandler.GetHeroByID(hid)).ToList<Hero>();
			float missionOdds = this.parentUser.MissionHandler.GetMissionOdds(def, crusaders);
			// Scales the odds by 0.01, so odds of 75 are reported as 0.75.
			this.missionPlayEndsEventData["success_rate"] = missionOdds * 0.01f;
			// The mission's completion count is reported as its attempt count.
			this.missionPlayEndsEventData["location_attempts"] = def.CompleteCount;
			this.missionPlayEndsEventData["end_type"] = ((!def.Successful) ? "fail" : "success");
			if (def.RewardedActions != null && def.RewardedActions.Count > 0)
			{
				foreach (Dictionary<string, object> dictionary in def.RewardedActions)
				{
					// Only the first "injured_hero" action appends " - incapacitated", giving for
					// example "fail - incapacitated". The break keeps the suffix from being added
					// twice.
					if (dictionary.ContainsKey("action") && SafeRead.GetString(dictionary, "action") == "injured_hero")
					{
						this.missionPlayEndsEventData["end_type"] = this.missionPlayEndsEventData["end_type"] + " - incapacitated";
						break;
					}
				}
			}
			return this.missionPlayEndsEventData;
		}

		/// <summary>
		/// The ad start and ad end builders both clear adDetails first, so keys from one payload
		/// never carry into the other.
		/// </summary>
		private Dictionary<string, object> GetAdStartedEventData(string adType, string contextOfOffer, bool optional)
		{
			this.adDetails.Clear();
			this.adDetails["ad_type"] = adType;
			this.adDetails["context_of_offer"] = contextOfOffer;
			this.adDetails["is_optional"] = optional;
			return this.adDetails;
		}

		private Dictionary<string, object> GetAdEndedEventData(string reward, string adType, string contextOfOffer)
		{
			this.adDetails.Clear();
			this.adDetails["reward"] = reward;
			this.adDetails["ad_type"] = adType;
			this.adDetails["context_of_offer"] = contextOfOffer;
			return this.adDetails;
		}
	}
}
