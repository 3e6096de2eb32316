using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using Engine.Display;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Daily quests tab: a box per active daily quest with its progress and, when complete, a
	/// redeem button, beside a button that opens the missions. When a quest is completed in play
	/// its box pops up over the tab.
	/// </summary>
	public class DailyQuestsPanel : BottomBarPanel
	{
		private const int BoxGap = 10;
		/// <summary>
		/// Room left above the tab for a popped-up quest box.
		/// </summary>
		private const int PopupHeight = 120;

		private List<DailyQuestNotificationBox> questBoxes = new List<DailyQuestNotificationBox>();
		private DrawableButton missionsButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
		private float tabX;
		private float tabY;
		private int currentWidth;
		private int currentHeight;

		public DailyQuestsPanel(CrusadersGameController gameController) : base(gameController)
		{
			missionsButton.SetButtonText(CrusadersGameDataSet.Instance.GetTextDefineByKey("missions_button"), "Grobold14", "left", 1f);
			missionsButton.OnClick = MissionsClicked;
			addChild(missionsButton);
		}

		public override void Init(ActiveCampaignData activeCampaignData)
		{
			base.Init(activeCampaignData);
			var questHandler = activeCampaignData.UserData.DailyQuestHandler;
			questHandler.QuestProgressCompleteCallback = QuestCompleted;
			questHandler.newQuestsCallBack = NewQuest;
			UpdateQuests();
		}

		/// <summary>
		/// Screen position of the tab, where a completed quest pops up.
		/// </summary>
		public void TabLocation(float x, float y)
		{
			tabX = x;
			tabY = y;
		}

		/// <summary>
		/// Screen y of the top of the box a completed quest pops up.
		/// </summary>
		public float PopupTop
		{
			get { return tabY - PopupHeight; }
		}

		public override void Show(Drawable parentClip)
		{
			UpdateQuests();
			base.Show(parentClip);
		}

		public override void Layout(int width, int height)
		{
			base.Layout(width, height);
			currentWidth = width;
			currentHeight = height;
			float x = BoxGap;
			foreach (DailyQuestNotificationBox box in questBoxes)
			{
				box.X = x;
				box.Y = 15;
				x += box.Width + BoxGap;
			}
			missionsButton.X = width - missionsButton.Width - BoxGap;
			missionsButton.Y = 15;
		}

		private void UpdateQuests()
		{
			foreach (DailyQuestNotificationBox box in questBoxes)
			{
				box.Hide();
			}
			List<DailyQuestDef> quests = activeCampaignData.UserData.DailyQuestHandler.ActiveQuests;
			for (int i = 0; i < quests.Count; i++)
			{
				if (questBoxes.Count <= i)
				{
					questBoxes.Add(new DailyQuestNotificationBox());
				}
				DailyQuestDef quest = quests[i];
				questBoxes[i].Init(quest, gameController, () => Redeem(quest));
				questBoxes[i].Show(this, 0, 0);
			}
			Layout(currentWidth, currentHeight);
		}

		private void Redeem(DailyQuestDef quest)
		{
			activeCampaignData.UserData.DailyQuestHandler.CompleteDailyQuest(quest, UpdateQuests);
		}

		private void NewQuest(DailyQuestDef quest)
		{
			UpdateQuests();
		}

		/// <summary>
		/// Pops the quest's box up just above the tab.
		/// </summary>
		private void QuestCompleted(DailyQuestDef quest)
		{
			UpdateQuests();
			gameController.GameScreen.UIController.ShowDailyQuestNotificationBox(quest, activeCampaignData, (int)tabX, (int)tabY - PopupHeight, () => Redeem(quest));
		}

		private void MissionsClicked()
		{
			GameDialogs.Instance.ShowMissionDialog(gameController, activeCampaignData);
		}
	}
}
