using System.Collections.Generic;
using CrusadersGame.Dialogs;
using CrusadersGame.SpecialEvent;
using Engine.Dialogs;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// Tells the player what was gained while away: the gold in the welcome back dialog, and XP,
	/// bonus boss idols and event tokens as short messages on the UI layer, one after another.
	/// </summary>
	public class NotificationManager
	{
		private const float MessageTime = 3f;

		private UIController uiController;
		private Notification notification;
		private Queue<string> messages = new Queue<string>();
		private SimpleTimer messageTimer = new SimpleTimer();
		private bool showingMessage;
		private int width;
		private int height;

		public NotificationManager(UIController uiController)
		{
			this.uiController = uiController;
		}

		public void Init()
		{
			if (notification == null)
			{
				notification = new Notification(DialogManager.Instance.GetUILayer());
			}
		}

		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;
			PlaceNotification();
		}

		public void GoldGainedNotification(int secondsAway, double goldGained)
		{
			GameDialogs.Instance.ShowWelcomeBackDialog(secondsAway, goldGained);
		}

		public void XPGainedNotification(int xpGained)
		{
			ShowMessage("+" + Utils.FormatBigNumber(xpGained) + " XP gained while away");
		}

		public void BonusBossTokensGainedNotification(double idols)
		{
			ShowMessage("+" + Utils.FormatBigNumber(idols) + " Idols from bonus bosses");
		}

		public void EventTokensGainedNotification(SpecialEventHandler specialEvent, int tokensGained)
		{
			string tokenName = tokensGained == 1 ? specialEvent.EventToken.Name : specialEvent.EventToken.NamePlural;
			ShowMessage("+" + tokensGained + " " + tokenName + " gained while away");
		}

		/// <summary>
		/// Messages wait in turn; each shows for MessageTime seconds.
		/// </summary>
		private void ShowMessage(string message)
		{
			messages.Enqueue(message);
			if (!showingMessage)
			{
				ShowNextMessage();
			}
		}

		private void ShowNextMessage()
		{
			if (messages.Count == 0)
			{
				showingMessage = false;
				return;
			}
			Init();
			showingMessage = true;
			notification.Show(messages.Dequeue(), MessageTime);
			PlaceNotification();
			messageTimer.Start(MessageTime + 0.5f, ShowNextMessage, false);
		}

		/// <summary>
		/// Centred near the top of the play area, under the top bar.
		/// </summary>
		private void PlaceNotification()
		{
			if (notification != null)
			{
				notification.X = (width - notification.DialogWidth) / 2;
				notification.Y = uiController.TopBar.GetScreenHeightUsed() + 20;
			}
		}
	}
}
