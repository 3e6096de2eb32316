using Engine.Core;
using Engine.Display;
using UnityEngine;

namespace CrusadersGame
{
	/// <summary>
	/// The game's entry component in the scene, beside the camera that carries Camera and
	/// OrthoCamera. Its public fields are the scene's settings. On Start it makes the Game, which
	/// opens on the loading screen; then it hands the Game Unity's frame, GUI and pause calls.
	/// </summary>
	public class GameMain : MonoBehaviour
	{
		/// <summary>
		/// The game server's address, ending in a slash; server calls are posted to it.
		/// </summary>
		public string ServerURL = string.Empty;

		/// <summary>
		/// A development build: the loading screen names the server and admin options show.
		/// </summary>
		public bool Admin = false;

		private Game game;

		private void Start()
		{
			GameSettings.WebRoot = ServerURL;
			GameSettings.ADMIN = Admin;
			if (GameSettings.IsMobileDevice)
			{
				GameScreen.UISettings.SetForMobile();
			}
			else
			{
				GameScreen.UISettings.SetForWeb();
			}

			game = new Game(FindObjectOfType<OrthoCamera>());
		}

		private void Update()
		{
			game.Update(Time.deltaTime);
		}

		private void OnGUI()
		{
			game.OnGUI();
		}

		private void OnApplicationPause(bool paused)
		{
			if (game != null)
			{
				game.ApplicationPaused(paused);
			}
		}
	}
}
