using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	/// <summary>
	/// "spawn_special_monster": one monster of each area is the given monster. The condition can
	/// limit that to "boss_areas" or "non_boss_areas"; any other condition means every area.
	/// </summary>
	public class SpawnSpecialMonsterHandler : ActiveEffectHandler
	{
		private int monsterID;
		private string condition;
		private bool spawnedThisArea;

		public void Init(int monsterID, string condition)
		{
			this.monsterID = monsterID;
			this.condition = condition;
		}

		protected override void AddEffect()
		{
			spawnedThisArea = false;
			controller.Area.AddMonsterSpawner(Spawn);
			activeCampaign.EventDispatcher.AreaChanged += AreaChanged;
		}

		protected override void RemoveEffect()
		{
			controller.Area.RemoveMonsterSpawner(Spawn);
			activeCampaign.EventDispatcher.AreaChanged -= AreaChanged;
		}

		private void AreaChanged(ActiveCampaignData e, AreaLevel area)
		{
			spawnedThisArea = false;
		}

		private MonsterDef Spawn(AreaLevel area)
		{
			if (spawnedThisArea)
			{
				return null;
			}
			if (condition == "boss_areas" && !area.AreaDef.IsBossArea)
			{
				return null;
			}
			if (condition == "non_boss_areas" && area.AreaDef.IsBossArea)
			{
				return null;
			}

			spawnedThisArea = true;
			return area.CreateMonsterDef(monsterID);
		}
	}
}
