using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs.Protip;
using CrusadersGame.GameScreen;
using Engine.Display;
using Xunit;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// Clicking a protip, the heroes tab's Max level choice, and dialogs reached from the game's
	/// less visited places.
	/// </summary>
	[Collection("game")]
	public class MoreJobsTests
	{
		private readonly GameFixture game;

		public MoreJobsTests(GameFixture game)
		{
			this.game = game;
		}

		private CrusadersGameController Controller
		{
			get { return game.Controller; }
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

		[Fact]
		public void AProtipPointingAwayClosesWhenThePlayerClicksIt()
		{
			int before = UnityEngine.Internal.HostLoop.ExceptionCount;
			foreach (ProtipDialog shown in Find<ProtipDialog>(Drawable.Root).ToList())
			{
				shown.CloseClicked();
			}
			// As the ability protip is made: the box well above what its arrow points at.
			var manager = Controller.GameScreen.UIController.ProtipManager;
			var tip = new ProtipDialog();
			tip.CloseCallback = manager.PopupDismissed;
			tip.Init("Tip title", "Tip body", 815, 280);
			tip.PointTo(new UnityEngine.Vector2(640, 480), "down");
			manager.AddToDisplayQueue(tip);
			game.Player.RunFrames(2);
			Assert.Contains(tip, Find<ProtipDialog>(Drawable.Root));
			UnityEngine.Rect r = tip.ScreenRect;
			game.Player.Click(r.center.x, r.center.y);
			game.Player.RunFrames(3);
			Assert.DoesNotContain(tip, Find<ProtipDialog>(Drawable.Root));
			Assert.Equal(before, UnityEngine.Internal.HostLoop.ExceptionCount);
		}

		[Fact]
		public void TheMaxLevelsTalentOffersTheMaxChoice()
		{
			var talents = CrusadersGame.User.UserData.Instance.TalentHandler;
			typeof(CrusadersGame.User.UserStatHandler).GetMethod("SetStat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(CrusadersGame.User.UserData.Instance.StatHandler, new object[] { "HighestAreaCompletedOverAllCampaigns", 300.0 });
			game.Player.Server.User["reset_currency"] = 1000;
			CrusadersGame.User.UserData.Instance.ResetCurrency = 1000;
			if (talents.GetTalentLevel(4) < 1)
			{
				bool? bought = null;
				talents.BuyTalent(4, 1, ok => bought = ok);
				game.Player.RunUntil(() => bought.HasValue, 120);
				Assert.True(bought.Value);
			}
			Assert.True(talents.IsFeatureActive("max_all_levels"));
			// The bottom bar offers it as its Init does on the next start.
			var selector = Controller.GameScreen.UIController.BottomBar.LevelMultiplierSelector;
			selector.InitBuyMaxButtons();
			selector.Button.OnClick();
			var max = Find<DrawableButton>(selector).FirstOrDefault(b => b != selector.Button && Find<Drawable>(b).Any(d => d.GetText() == "Max"));
			Assert.NotNull(max);
			max.OnClick();
			Assert.Contains(Find<Drawable>(selector.Button), d => d.GetText() == "Max");
			selector.MultiplierSelected(1);
			// Other tests expect a user without this talent: take it back off.
			((Dictionary<int, int>)typeof(CrusadersGame.User.UserTalentHandler).GetField("talentLevels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(talents)).Remove(4);
			((Dictionary<string, object>)game.Player.Server.User["talents"]).Remove("4");
		}
	}
}
