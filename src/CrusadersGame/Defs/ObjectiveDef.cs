using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Engine.Core;
using Engine.Data;
using Engine.Utilities;
using Engine;
using CrusadersGame;
using CrusadersGame.GameScreen;
using CrusadersGame.GameChanges;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using CrusadersGame.Defs;

namespace CrusadersGame.Defs
{
  public class ObjectiveDef : DataDef
  {
    public enum RewardType
    {
      Chest,
      Crusader,
      RedRubies,
      GreenRubies,
      Custom,
      Unknown
    }

    public class RewardsData
    {
      public string Name;
      public RewardType RewardType;
      public int Amount;
      public int GraphicID;
      public int? PreviewGraphicID;
      public string Description;
      public int CrusaderID;
      public List<int> ChestIDs;
      public List<int> ChestOdds;

      
      private RewardsData()
      {
        RewardType = RewardType.Unknown;
        Amount = 0;
        GraphicID = 0;
        PreviewGraphicID = null;
        Description = string.Empty;
        CrusaderID = -1;
        ChestIDs = new List<int>();
        ChestOdds = new List<int>();
      }

      public RewardsData(Dictionary<string, object> data) : this()
      {
        if (data.ContainsKey("reward"))
        {          
          switch(SafeRead.GetString(data, "reward"))
          {
            case "chest":
              Amount = 1;
              RewardType = RewardType.Chest;
              break;
            case "claim_crusader":
              Amount = 1;
              RewardType = RewardType.Crusader;
              break;
            case "red_rubies":
              RewardType = RewardType.RedRubies;
              break;
            case "custom":
              RewardType = RewardType.Custom;
              break;
          }

        }
        if (data.ContainsKey("amount"))
        {
          Amount = SafeRead.Int(data, "amount");
        }
        if (data.ContainsKey("graphic_id"))
        {          
          GraphicID = SafeRead.Int(data, "graphic_id");
        }
        if (data.ContainsKey("preview_graphic_id"))
        {
          PreviewGraphicID = SafeRead.Int(data, "preview_graphic_id");
        }
        if (data.ContainsKey("crusader_id"))
        {          
          CrusaderID = SafeRead.Int(data, "crusader_id");
        }
        if (data.ContainsKey("chest_type_id"))
        {          
          ChestIDs.Add(SafeRead.Int(data, "chest_type_id"));
        }

        if (RewardType == RewardType.Custom)
        {
          Amount = 1;
          PreviewGraphicID = GraphicID;
          if (data.ContainsKey("name"))
          {
            Name = SafeRead.GetString(data, "name");
          }
          if (data.ContainsKey("description"))
          {
            Description = SafeRead.GetString(data, "description");
          }
        }
        if (data.ContainsKey("chest_odds"))
        {
          ChestOdds = SafeRead.ListInt(data, "chest_odds", null, true);
        }
        if (data.ContainsKey("chest_type_ids"))
        {
          ChestIDs = SafeRead.ListInt(data, "chest_type_ids", null, true);
        }
        if (data.ContainsKey("red_rubies"))
        {
          RewardType = RewardType.RedRubies;
          Amount = SafeRead.Int(data, "red_rubies");
        }
      }

      public static List<RewardsData> ParseServerRewardsData(Dictionary<string, object> data)
      {
        List<RewardsData> result = new List<RewardsData>();
        foreach (var key in data.Keys)
        {
          switch (key)
          {
            case "crusader_id":
              {
                var reward = new RewardsData();
                reward.RewardType = RewardType.Crusader;
                reward.Amount = 1;
                reward.CrusaderID = SafeRead.Int(data, key);
                result.Add(reward);
              }
            break;
            case "chests":
              {
                var chests = SafeRead.DictStrObj(data, "chests");
                foreach (var chestID in chests.Keys)
                {
                  int amount = SafeRead.Int(chests, chestID);
                  int chestIDInt = int.Parse(chestID);
                  var reward = new RewardsData();
                  reward.RewardType = RewardType.Chest;
                  reward.Amount = amount;
                  reward.ChestIDs.Add(chestIDInt);
                  result.Add(reward);
                }
              }
            break;

            case "red_rubies":
              {
                var reward = new RewardsData();
                reward.RewardType = RewardType.RedRubies;
                reward.Amount = SafeRead.Int(data, key);
                result.Add(reward);
              }
            break;

            case "custom":
              {
                var reward = new RewardsData();
                reward.RewardType = RewardType.Custom;
                reward.GraphicID = SafeRead.Int(data, "graphic_id");
                reward.PreviewGraphicID = reward.GraphicID;
                reward.Amount = 1;
                reward.Name = SafeRead.GetString(data, "name");
                reward.Description = SafeRead.GetString(data, "description");
                result.Add(reward);
              }
            break;
          }
        }
        return result;
      }
    }

    private int campaignID;
    private int tier;
    private int graphicID;
    private string name;
    private string description;
    private List<Dictionary<string, object>> gameChanges;
    private List<Dictionary<string, object>> completeConditions;
    private List<Dictionary<string, object>> requirements;
    private List<RewardsData> rewards;
    private string requirementsText;
    private int campaignOrder;
    private bool isFreePlay;
    private List<Dictionary<string, object>> costs;
    private Dictionary<string, object> properties;

    // Special event objective related
    private int? eventID;
    private int? eventTokenCost;
        
    // Objective Status
    private CrusadersGame.User.UserObjectiveHandler.ObjectiveStatusData objectiveStatus = new CrusadersGame.User.UserObjectiveHandler.ObjectiveStatusData();
    GameRules rules;
    FormationDef formationDef;

    public ObjectiveDef() : base(null)
    {      
    }

    public ObjectiveDef(Dictionary<string, object> readFromData) : base(null)
    {
      if (readFromData != null)
        ReadData(readFromData);
    }

    public int CampaignID
    {
      get { return campaignID; }
      set { campaignID = value; }
    }

    public int Tier
    {
      get { return tier; }
      set { tier = value; }
    }

    public CampaignDef CampaignDef
    {
      get
      {
        return CrusadersGameDataSet.Instance.GetCampaignDefByID(CampaignID);
      }
    }

    public int GraphicID
    {
      get { return graphicID; }
      set { graphicID = value; }
    }

    public string Name
    {
      get { return name; }
      set { name = value; }
    }

    public string Description
    {
      get { return description; }
      set { description = value; }
    }

    public List<Dictionary<string, object>> GameChanges
    {
      get { return gameChanges; }
      set { gameChanges = value; }
    }

    public List<Dictionary<string, object>> CompleteConditions
    {
      get { return completeConditions; }
      set { completeConditions = value; }
    }

    public List<Dictionary<string, object>> Requirements
    {
      get { return requirements; }
      set { requirements = value; }
    }

    public List<RewardsData> Rewards
    {
      get { return rewards; }
      set { rewards = value; }
    }

    public string RequirementsText
    {
      get { return requirementsText; }
      set { requirementsText = value; }
    }

    public int CampaignOrder
    {
      get { return campaignOrder; }
      set { campaignOrder = value; }
    }

    public bool IsFreePlay
    {
      get { return isFreePlay; }
      set { isFreePlay = value; }
    }

    public List<Dictionary<string, object>> Costs
    {
      get { return costs; }
      set { costs = value; }
    }

    public Dictionary<string, object> Properties
    {
      get { return properties; }
    }

    public string GetAchievementKey()
    {
      string key = string.Empty;
#if UNITY_IPHONE
      key = "achieve";
#elif UNITY_ANDROID
      key = "android_achieve";
#else
      key = "kongregate";
#endif

      return (properties == null || !properties.ContainsKey(key)) ? string.Empty : SafeRead.GetString(properties, key);
    }

    public string GetLeaderboardKey()
    {
      string key = string.Empty;
#if UNITY_IPHONE
      key = "arcade";
#elif UNITY_ANDROID
      key = "android_leaderboard";
#else
      key = "kongregate";
#endif

      return (properties == null || !properties.ContainsKey(key)) ? string.Empty : SafeRead.GetString(properties, key);
    }

    public int? EventID
    {
      get { return eventID; }
    }

    public int? EventTokenCost
    {
      get { return eventTokenCost; }
    }

    
    public UserObjectiveHandler.ObjectiveStatusData ObjectiveStatus
    {
      get { return objectiveStatus; }
      set { objectiveStatus = value; }
    }

    public bool LocalComplete
    {
      get { return UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal; }
    }

    public override void ReadData(Dictionary<string, object> details)
    {
      ID = SafeRead.Int(details, "id");
      CampaignID = SafeRead.Int(details, "campaign_id");
      Tier = SafeRead.Int(details, "tier");
      GraphicID = SafeRead.Int(details, "graphic_id");
      Name = SafeRead.GetString(details, "name");
      Description = SafeRead.GetString(details, "description");
      GameChanges = SafeRead.ListDictStrObj(details, "game_changes");
      CompleteConditions = SafeRead.ListDictStrObj(details, "complete_conditions");
      Requirements = SafeRead.ListDictStrObj(details, "requirements");
      List<Dictionary<string,object>> rewardsData = SafeRead.ListDictStrObj(details, "rewards");
      Rewards = new List<RewardsData>();
      properties = SafeRead.DictStrObj(details, "properties");
      
      foreach(var rewardData in rewardsData)
      {
        RewardsData reward = new RewardsData(rewardData);
        Rewards.Add(reward);
      }

      Regex urlRegex = new Regex("\\r\\n ");
      RequirementsText = urlRegex.Replace(SafeRead.GetString(details, "requirements_text"), "\n");
      CampaignOrder = SafeRead.Int(details, "campaign_order");
      IsFreePlay = (SafeRead.Int(details, "is_free_play") == 1);
      Costs = SafeRead.ListDictStrObj(details, "costs");

      foreach (Dictionary<string, object> cost in Costs)
      {
        if (SafeRead.GetString(cost, "cost") == "event_tokens")
        {
          eventID = SafeRead.Int(cost, "event_id");
          eventTokenCost = SafeRead.Int(cost, "amount");
        }
      }

      if (this.IsFreePlay)
      {
        this.Description = CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_details_free_play_desc");
      }
    }

    public ObjectiveDef Copy()
    {
      ObjectiveDef objectiveCopy = new ObjectiveDef();
      objectiveCopy.ID = this.ID;
      objectiveCopy.CampaignID = this.CampaignID;
      objectiveCopy.Tier = this.Tier;
      objectiveCopy.GraphicID = this.GraphicID;
      objectiveCopy.eventID = this.eventID;
      objectiveCopy.eventTokenCost = this.eventTokenCost;
      objectiveCopy.Name = this.Name;
      objectiveCopy.Description = this.Description;
      objectiveCopy.GameChanges = this.GameChanges;
      objectiveCopy.CompleteConditions = this.CompleteConditions;
      objectiveCopy.Requirements = this.Requirements;
      objectiveCopy.Rewards = this.Rewards;
      objectiveCopy.RequirementsText = this.RequirementsText;
      objectiveCopy.CampaignOrder = this.CampaignOrder;
      objectiveCopy.IsFreePlay = this.IsFreePlay;
      objectiveCopy.Costs = this.Costs;
      objectiveCopy.properties = this.Properties;

      return objectiveCopy;
    }

    public Dictionary<string, object> GetCompleteCondition(string conditionKey)
    {
      foreach (var condition in CompleteConditions)
      {
        if (SafeRead.GetString(condition, "condition") == conditionKey)
        {
          return condition;
        }
      }

      return null;
    }

    public Dictionary<string, object> GetCost(string costKey)
    {
      foreach (var cost in Costs)
      {
        if (SafeRead.GetString(cost, "cost") == costKey)
        {
          return cost;
        }
      }

      return null;
    }

    public bool UserSatisfiesCosts()
    {
      foreach (var cost in Costs)
      {
        string costStr = SafeRead.GetString(cost, "cost");
        if (costStr == null)
          return false;

        switch (costStr)
        {
          case "event_tokens":
            int eventID = SafeRead.Int(cost, "event_id");
            double eventTokenCost = SafeRead.Double(cost, "amount");
            SpecialEventHandler specialEvent = CrusadersGame.User.UserData.Instance.SpecialEvents.GetEvent(eventID, -1);
            if (specialEvent == null || specialEvent.EventToken.UserCount < eventTokenCost)
              return false;
          break;

          default:
            return false;
        }
      }

      return true;
    }

    public uint? GetTimeRemaining()
    {
      var condition = GetCompleteCondition("objective_time_limit");
      if (condition != null)
      {
        uint userTimeFromReset = UserData.Instance.ServerReferenceTime - UserData.Instance.StatHandler.LastChooseObjectiveTime;
        uint timeRemaining = (uint)Math.Max(0, SafeRead.Int(condition, "time") - userTimeFromReset);
        return timeRemaining;
      }
      return null;
    }

    public void UpdateObjectiveCompleted()
    {
      bool currentComplete = UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal;
      bool completed = false;

      // Don't even bother checking it if the user has already failed it
      if (!UserHasFailed())
      {
        var condition = GetCompleteCondition("hero_min_level");
        if (condition != null)
        {
          var heroes = UserData.Instance.HeroHandler.HeroesByID;
          int heroID = SafeRead.Int(condition, "hero_id");
          if (heroes.ContainsKey(heroID) && heroes[heroID].Level >= SafeRead.Int(condition, "level"))
            completed = true;
        }

        var seatCondition = GetCompleteCondition("seat_min_level");
        if (seatCondition != null)
        {
          int seatID = SafeRead.Int(seatCondition, "seat_id");
          int level = SafeRead.Int(seatCondition, "level");

          List<Hero> heroes = UserData.Instance.HeroHandler.GetHeroesBySeatID(seatID);
          var enumer = heroes.GetEnumerator();
          while (enumer.MoveNext())
          {
            if (enumer.Current.Level >= level)
            {
              completed = true;
              break;
            }
          }
        }
        var allCondition = GetCompleteCondition("all_heroes_min_level");
        if (allCondition != null)
        {
          var heroes = UserData.Instance.HeroHandler.HeroesByID;
          int level = SafeRead.Int(allCondition, "level");
          bool heroesMeetLevel = true;
          foreach (var hero in heroes.Values)
          {
            heroesMeetLevel = (!hero.Owned || !hero.InSeat || hero.Level >= level);
            if (!heroesMeetLevel) break;
          }
          completed = heroesMeetLevel;
        }
        var areaCondition = GetCompleteCondition("reach_area");
        if (areaCondition != null)
        {
          int area = SafeRead.Int(areaCondition, "area");
          if (UserData.Instance.ActiveCampaignData.HighestAvailableAreaLevel >= area)
          {
            // Objectives with time limits need their completion state changed to failed if they don't complete it in time.
            var timeCondition = GetCompleteCondition("objective_time_limit");
            completed = !(timeCondition != null && UserHasFailed());
          }
        }
      }
      
      // Trigger an event if the status changed.
      if (currentComplete != completed)
      {
        UserData.Instance.ObjectiveHandler.ObjectiveCompletedLocal = completed;
        UserData.Instance.ActiveCampaignData.EventDispatcher.FireObjectiveStatusChanged(this);
      }
      UserData.Instance.StatHandler.ObjectiveStatusUpdated();
    }

    public bool UserHasFailed()
    {
      // Failed due to time expired.
      var timeRemaining = GetTimeRemaining();
      if ( timeRemaining != null && timeRemaining.Value == 0 && !UserData.Instance.StatHandler.ObjectivePreviouslyCompleted)
      {
        return true;
      }

      System.Collections.Generic.Dictionary<string, object> deathConditions = GetCompleteCondition("no_wipes");
      if ( deathConditions != null)
      {
        if (UserData.Instance.StatHandler.WipesThisReset > 0)
          return true;
      }

      System.Collections.Generic.Dictionary<string, object> escortConditions = GetCompleteCondition("no_escort_deaths");
      if ( escortConditions != null)
      {
        if (UserData.Instance.StatHandler.EscortDeathsThisReset > 0)
          return true;
      }
      return false;
    }

    public GameRules GetGameRules()
    {
      if (rules == null)
      {
        rules = new GameRules();
        rules.ReadGameChanges(this.CampaignDef.GameChanges, this.CampaignDef.Name);
        rules.ReadGameChanges(this.GameChanges, this.Name);
      }
      return rules;
    }
    
    public bool IsQAOnly
    {
      get 
      {
        var rules = GetGameRules();
        return rules.IsQAOnly; 
      }
    }

    public FormationDef GetFormationDef()
    {
      if (formationDef != null)
        return formationDef;

      GameRules rules = GetGameRules();
      formationDef = rules.Formation;
      return formationDef;
    }
  }
}
