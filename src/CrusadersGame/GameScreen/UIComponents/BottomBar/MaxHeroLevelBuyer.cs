using System.Collections.Generic;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Spends the gold on levels for every recruited hero in a seat, always buying the cheapest
	/// next level, until no next level is affordable. Events are held back while buying and sent
	/// once per hero at the end.
	/// </summary>
	public class MaxHeroLevelBuyer
	{
		public void Start(ActiveCampaignData activeCampaignData)
		{
			var heroHandler = activeCampaignData.UserData.HeroHandler;
			List<Hero> heroes = new List<Hero>();
			foreach (Hero hero in heroHandler.Heroes)
			{
				if (hero.InSeat && hero.Level > 0 && heroHandler.CanPurchaseHero(hero.Def.ID))
				{
					heroes.Add(hero);
				}
			}

			HashSet<Hero> leveled = new HashSet<Hero>();
			while (true)
			{
				Hero cheapest = null;
				foreach (Hero hero in heroes)
				{
					if (cheapest == null || hero.LevelCost < cheapest.LevelCost)
					{
						cheapest = hero;
					}
				}
				// A hero at its level cap costs infinity, which is never affordable.
				if (cheapest == null || cheapest.LevelCost > activeCampaignData.Gold)
				{
					break;
				}
				cheapest.BulkLevelUp(1, false);
				leveled.Add(cheapest);
			}

			foreach (Hero hero in leveled)
			{
				hero.FinalizeBulkHeroUpdate();
			}
		}
	}
}
