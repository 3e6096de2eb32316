using CrusadersGame.Defs;
using Engine.Display;
using Engine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	/// <summary>
	/// Laid over a hero's portrait while the hero is away on a mission: a dark band saying so,
	/// with the time until the mission completes. Shows nothing for a hero not on a mission.
	/// </summary>
	public class HeroMissionDetails : Drawable
	{
		private Drawable background = new Drawable();
		private Drawable missionText = new Drawable();
		private float boxWidth = 90;
		private float boxHeight = 40;

		public HeroMissionDetails()
		{
			background.GetSprite().SetAsBox((int)boxWidth, (int)boxHeight, UnityEngine.Color.black, UnityEngine.Color.black);
			background.Alpha = 0.6f;
			missionText.TextAreaWidth = boxWidth;
			missionText.Y = 2;
		}

		public void Init(CrusadersGameController controller, Hero hero)
		{
			RemoveAllChildren();

			MissionDef onMission = null;
			foreach (MissionDef mission in controller.UserData.MissionHandler.ActiveMissions)
			{
				if (mission.CrusadersOnMission.Contains(hero.Def.ID))
				{
					onMission = mission;
					break;
				}
			}

			if (onMission == null)
			{
				return;
			}

			string time = onMission.ReadyToComplete ? "Done!" : Utils.FormatTime2((int)onMission.TimeToComplete, Utils.TimeResolution.Seconds, true, 2);
			missionText.SetText("On Mission\n" + time, "Grobold14", "center");
			addChild(background);
			addChild(missionText);
		}
	}
}
