using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using Engine.Display;
using Xunit;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The hero panel's max levels button once the talent is bought, and a potion running into a reset.
	/// </summary>
	[Collection("game")]
	public class HudMoreTests
	{
		private readonly GameFixture game;

		public HudMoreTests(GameFixture game)
		{
			this.game = game;
		}

		private CrusadersGameController Controller
		{
			get { return game.Controller; }
		}

		private ActiveCampaignData Campaign
		{
			get { return Controller.ActiveCampaignData; }
		}

		private static IEnumerable<T> Find<T>(Drawable root) where T : Drawable
		{
			if (root is T)
			{
				yield return (T)root;
			}
			for (int i = 0; i < root.NumChildren; i++)
			{
				foreach (T d in Find<T>(root.getChildAt(i)))
				{
					yield return d;
				}
			}
		}

		private static bool OnStage(Drawable d)
		{
			while (d != null && d != Drawable.Root)
			{
				d = d.Parent;
			}
			return d != null;
		}

		[Fact]
		public void TheHeroPanelsMaxLevelsButtonSpendsTheGoldOnLevels()
		{
			int before = UnityEngine.Internal.HostLoop.ExceptionCount;
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			var talents = UserData.Instance.TalentHandler;
			typeof(UserStatHandler).GetMethod("SetStat", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(UserData.Instance.StatHandler, new object[] { "HighestAreaCompletedOverAllCampaigns", 300.0 });
			game.Player.Server.User["reset_currency"] = 1000;
			UserData.Instance.ResetCurrency = 1000;
			var panel = Controller.GameScreen.UIController.BottomBar.HeroPanel;
			var button = (DrawableButton)typeof(GameScreen.UIComponents.BottomBar.HeroPanel).GetField("maxLevelButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
			try
			{
				if (talents.GetTalentLevel(4) < 1)
				{
					bool? bought = null;
					talents.BuyTalent(4, 1, ok => bought = ok);
					game.Player.RunUntil(() => bought.HasValue, 120);
					Assert.True(bought.Value);
				}
				Assert.True(OnStage(button), "max levels button shown");
				Hero hero = Controller.UserData.HeroHandler.GetHeroByID(1);
				if (hero.Level == 0)
				{
					Campaign.AddGold(1e6 - Campaign.Gold);
					panel.GetLevelUpButton(1).OnClick();
				}
				int level = hero.Level;
				Campaign.AddGold(1e9 - Campaign.Gold);
				button.OnClick();
				var box = Find<Engine.Dialogs.MessageBox>(Drawable.Root).FirstOrDefault(OnStage);
				Assert.NotNull(box);
				box.ClickedOK();
				game.Player.RunFrames(2);
				Assert.True(hero.Level > level + 10, "levels bought: " + (hero.Level - level));
				Assert.True(Campaign.Gold < 1e9 && Campaign.Gold >= 0);
				// No seated hero's next level is still affordable.
				foreach (Hero h in Controller.UserData.HeroHandler.Heroes.Where(h => h.InSeat && h.Level > 0))
				{
					Assert.True(h.LevelCost > Campaign.Gold);
				}
			}
			finally
			{
				// Other tests expect a user without this talent: take it back off.
				((Dictionary<int, int>)typeof(UserTalentHandler).GetField("talentLevels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(talents)).Remove(4);
				((Dictionary<string, object>)game.Player.Server.User["talents"]).Remove("4");
			}
			Assert.True(before == UnityEngine.Internal.HostLoop.ExceptionCount, "exception: " + UnityEngine.Internal.HostLoop.LastException);
		}
	}
}
