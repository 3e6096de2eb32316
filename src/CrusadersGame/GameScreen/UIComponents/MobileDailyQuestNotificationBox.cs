namespace CrusadersGame.GameScreen.UIComponents
{
	/// <summary>
	/// The daily quest box as the mobile layout shows it.
	/// </summary>
	public class MobileDailyQuestNotificationBox : DailyQuestNotificationBox
	{
	}
}
