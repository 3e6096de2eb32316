using System.Collections.Generic;
using Engine.Display;

namespace Engine.GameScreenController
{
	/// <summary>
	/// Holds the shown screens on one layer, the last shown on top, and passes them the frame
	/// updates and screen size changes.
	/// </summary>
	public class ScreenController
	{
		private Drawable screenLayer;
		private List<GameScreen> screens = new List<GameScreen>();
		private List<GameScreen> updating = new List<GameScreen>();

		public ScreenController(Drawable screenLayer)
		{
			this.screenLayer = screenLayer;
		}

		public void AddScreen(GameScreen screen)
		{
			screens.Remove(screen);
			screens.Add(screen);
			screenLayer.removeChild(screen);
			screenLayer.addChild(screen);
		}

		public void RemoveScreen(GameScreen screen)
		{
			screens.Remove(screen);
			screenLayer.removeChild(screen);
		}

		public void Update(float timeElapsed)
		{
			// A screen may show or hide screens from its Update, so a copy is walked.
			updating.Clear();
			updating.AddRange(screens);
			for (int i = 0; i < updating.Count; i++)
			{
				if (screens.Contains(updating[i]))
				{
					updating[i].Update(timeElapsed);
				}
			}
		}

		public void Resize(int width, int height)
		{
			updating.Clear();
			updating.AddRange(screens);
			for (int i = 0; i < updating.Count; i++)
			{
				updating[i].Resize(width, height);
			}
		}
	}
}
