using System.Collections.Generic;
using Engine.Data;
using Engine.Utilities;

namespace CrusadersGame.Defs
{
	/// <summary>
	/// One area of a campaign: its background, map, the monsters that spawn there (or the boss
	/// waves of a boss area) and its quest. A campaign's areas repeat in order as the levels go
	/// up (see CampaignDef.GetAreaByLevel).
	/// </summary>
	public class AreaDef : DataDef
	{
		public enum QuestTypes
		{
			Kill,
			Monsters,
			CollectFromMonster,
			Boss,
			Tutorial
		}

		public int CampaignID;
		public string Name = string.Empty;
		/// <summary>
		/// Background graphic.
		/// </summary>
		public int Graphic;
		public int MapID;
		/// <summary>
		/// Monster ids that spawn in a normal area.
		/// </summary>
		public List<int> Monsters = new List<int>();
		/// <summary>
		/// Monster ids of each boss wave; empty for an area without a boss.
		/// </summary>
		public List<List<int>> Bosses = new List<List<int>>();

		public QuestTypes QuestType = QuestTypes.Kill;
		public int BaseQuestAmount;
		public string BaseQuestDesc = string.Empty;
		public string QuestItemName = string.Empty;
		public int QuestItemGraphic;
		/// <summary>
		/// The monster that carries the quest item in a CollectFromMonster quest.
		/// </summary>
		public int MonsterToCollect;
		/// <summary>
		/// How many normal spawns pass before the collect monster comes, First to Second.
		/// </summary>
		public RefPair<int, int> MonsterToCollectSpawnRange = new RefPair<int, int>(3, 7);

		public AreaDef() : base(null) { }

		public AreaDef(Dictionary<string, object> data) : base(null)
		{
			if (data != null)
				ReadData(data);
		}

		public bool IsBossArea
		{
			get { return Bosses.Count > 0; }
		}

		public int NumBossWaves
		{
			get { return Bosses.Count; }
		}

		public override void ReadData(Dictionary<string, object> data)
		{
			if (data.ContainsKey("id"))
				ID = SafeRead.Int(data, "id");
			if (data.ContainsKey("campaign_id"))
				CampaignID = SafeRead.Int(data, "campaign_id");
			if (data.ContainsKey("name"))
				Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
			if (data.ContainsKey("graphic_id"))
				Graphic = SafeRead.Int(data, "graphic_id");
			if (data.ContainsKey("map_id"))
				MapID = SafeRead.Int(data, "map_id");
			if (data.ContainsKey("monsters"))
				Monsters = SafeRead.ListInt(data, "monsters");
			if (data.ContainsKey("bosses"))
			{
				Bosses = new List<List<int>>();
				foreach (object wave in SafeRead.ListObject(data, "bosses"))
				{
					List<int> waveIDs = new List<int>();
					foreach (object id in (List<object>)wave)
						waveIDs.Add(System.Convert.ToInt32(id));
					Bosses.Add(waveIDs);
				}
			}
			if (data.ContainsKey("quest"))
				ReadQuestDetails(SafeRead.DictStrObj(data, "quest"));
		}

		/// <summary>
		/// Reads a quest description; keys that are absent keep their current values, so a game
		/// change can lay new quest details over a copy of an area.
		/// "type" is one of "kill", "monsters", "collect_from_monster", "boss", "tutorial".
		/// </summary>
		public void ReadQuestDetails(Dictionary<string, object> quest)
		{
			if (quest.ContainsKey("type"))
			{
				switch (SafeRead.GetString(quest, "type"))
				{
					case "kill":
						QuestType = QuestTypes.Kill;
						break;
					case "monsters":
						QuestType = QuestTypes.Monsters;
						break;
					case "collect_from_monster":
						QuestType = QuestTypes.CollectFromMonster;
						break;
					case "boss":
						QuestType = QuestTypes.Boss;
						break;
					case "tutorial":
						QuestType = QuestTypes.Tutorial;
						break;
				}
			}
			if (quest.ContainsKey("amount"))
				BaseQuestAmount = SafeRead.Int(quest, "amount");
			if (quest.ContainsKey("description"))
				BaseQuestDesc = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(quest, "description"));
			if (quest.ContainsKey("item_name"))
				QuestItemName = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(quest, "item_name"));
			if (quest.ContainsKey("item_graphic_id"))
				QuestItemGraphic = SafeRead.Int(quest, "item_graphic_id");
			if (quest.ContainsKey("monster_id"))
				MonsterToCollect = SafeRead.Int(quest, "monster_id");
			if (quest.ContainsKey("spawn_range"))
			{
				List<int> range = SafeRead.ListInt(quest, "spawn_range");
				if (range.Count == 2)
					MonsterToCollectSpawnRange = new RefPair<int, int>(range[0], range[1]);
			}
		}

		/// <summary>
		/// Copies every field; the monster lists are shared with the source.
		/// </summary>
		public void CopyFrom(AreaDef other)
		{
			ID = other.ID;
			CampaignID = other.CampaignID;
			Name = other.Name;
			Graphic = other.Graphic;
			MapID = other.MapID;
			Monsters = other.Monsters;
			Bosses = other.Bosses;
			QuestType = other.QuestType;
			BaseQuestAmount = other.BaseQuestAmount;
			BaseQuestDesc = other.BaseQuestDesc;
			QuestItemName = other.QuestItemName;
			QuestItemGraphic = other.QuestItemGraphic;
			MonsterToCollect = other.MonsterToCollect;
			MonsterToCollectSpawnRange = other.MonsterToCollectSpawnRange;
		}
	}
}
