/*
 * Combines the achievements and stats sub-panels into one bottom bar tab. Init, Clear, Layout and
 * Hide are passed down to both, and both are placed to the right of a column of two buttons. Only
 * one sub-panel is in the tab at a time, because ShowPanel hides both before showing the chosen
 * one. shownPanel remembers that choice, so Show brings back the last one opened, starting with
 * achievements.
 */
using CrusadersGame.Defs;
using System;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// The mobile tab that holds both the achievements and the stats, with a button for each.
	/// Opening the achievements clears the tab's new-achievement star.
	/// </summary>
	public class AchieveStatsPanelLarge : BottomBarPanel
	{
		/// <summary>
		/// Set by the owner; it is called every time the achievements are shown, including from
		/// Show when achievements were the remembered choice.
		/// </summary>
		public Action HideNewItemStarCallback;

		private AchievementsPanelLarge achievementsPanel;
		private StatsPanel statsPanel;
		private DrawableButton achievementsButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
		private DrawableButton statsButton = new DrawableButton("UIPhone_GenericBlueButton", string.Empty);
		/// <summary>
		/// Starts as achievementsPanel and survives Hide, so the tab reopens on the same sub-panel.
		/// </summary>
		private BottomBarPanel shownPanel;
		private int buttonsWidth;

		public AchieveStatsPanelLarge(CrusadersGameController gameController) : base(gameController)
		{
			achievementsPanel = new AchievementsPanelLarge(gameController);
			statsPanel = new StatsPanel(gameController);

			achievementsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("achievements_word"), "Grobold14", "left", 1f);
			statsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("stats_word"), "Grobold14", "left", 1f);
			achievementsButton.OnClick = ShowAchievements;
			statsButton.OnClick = ShowStats;
			addChild(achievementsButton);
			addChild(statsButton);

			shownPanel = achievementsPanel;
		}

		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			achievementsPanel.Init(activeCampaignData);
			statsPanel.Init(activeCampaignData);
		}

		public override void Clear()
		{
			achievementsPanel.Clear();
			statsPanel.Clear();
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			achievementsButton.X = 10;
			achievementsButton.Y = 10;
			statsButton.X = 10;
			statsButton.Y = achievementsButton.Y + achievementsButton.Height + 10;
			// The wider button plus 20 sets the column, e.g. buttons 120 and 90 wide give 140.
			// Both sub-panels then start at x 140 and get the tab width minus 140.
			buttonsWidth = (int)Math.Max(achievementsButton.Width, statsButton.Width) + 20;

			achievementsPanel.X = buttonsWidth;
			statsPanel.X = buttonsWidth;
			achievementsPanel.Layout(width - buttonsWidth, height);
			statsPanel.Layout(width - buttonsWidth, height);
		}

		public override void Show(Drawable parentClip)
		{
			base.Show(parentClip);
			ShowPanel(shownPanel);
		}

		/// <summary>
		/// shownPanel is left as it is here, so the next Show restores the same sub-panel.
		/// </summary>
		public override void Hide()
		{
			achievementsPanel.Hide();
			statsPanel.Hide();
			base.Hide();
		}

		private void ShowAchievements()
		{
			ShowPanel(achievementsPanel);
		}

		private void ShowStats()
		{
			ShowPanel(statsPanel);
		}

		private void ShowPanel(BottomBarPanel panel)
		{
			// Hiding both first keeps a single sub-panel in the tab, whichever one was showing
			// before.
			achievementsPanel.Hide();
			statsPanel.Hide();
			shownPanel = panel;
			if (panel == achievementsPanel)
			{
				// The rows are made again, so their progress is today's.
				achievementsPanel.UpdateList();
			}
			panel.Show(this);
			// The star is cleared only after the list has been rebuilt and shown.
			if (panel == achievementsPanel && HideNewItemStarCallback != null)
			{
				HideNewItemStarCallback();
			}
		}
	}
}
