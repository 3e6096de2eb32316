using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs.Protip;
using CrusadersGame.GameScreen;
using Engine.Display;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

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

		[Fact]
		public void AProtipPointingAwayClosesWhenThePlayerClicksIt()
		{
			int before = UnityEngine.Internal.HostLoop.ExceptionCount;
			foreach (ProtipDialog shown in FindAll<ProtipDialog>(Drawable.Root).ToList())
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
			Assert.Contains(tip, FindAll<ProtipDialog>(Drawable.Root));
			UnityEngine.Rect r = tip.ScreenRect;
			game.Player.Click(r.center.x, r.center.y);
			game.Player.RunFrames(3);
			Assert.DoesNotContain(tip, FindAll<ProtipDialog>(Drawable.Root));
			Assert.Equal(before, UnityEngine.Internal.HostLoop.ExceptionCount);
		}

		[Fact]
		public void TheMaxLevelsTalentOffersTheMaxChoice()
		{
			var talents = CrusadersGame.User.UserData.Instance.TalentHandler;
			AllowTalents(game.Player);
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
			var max = FindAll<DrawableButton>(selector).FirstOrDefault(b => b != selector.Button && FindAll<Drawable>(b).Any(d => d.GetText() == "Max"));
			Assert.NotNull(max);
			max.OnClick();
			Assert.Contains(FindAll<Drawable>(selector.Button), d => d.GetText() == "Max");
			selector.MultiplierSelected(1);
			// Other tests expect a user without this talent: take it back off.
			RemoveTalent(game.Player, 4);
		}
	}
}
