// The host's part of what Unity's player does (no rendering, no sound): starts the game's server
// stand-in on loopback unless a server URL is given, builds the scene's objects (the camera with
// Camera and OrthoCamera, the permissions plug-in's object, the game's entry component), runs frames through the UnityEngine
// stand-in's HostLoop and feeds Input. Dump stands in for the renderer and lists every visible
// Drawable. The same class is what tests drive.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using CrusadersGame;
using Engine.Display;
using UnityEngine;
using UnityEngine.Internal;

namespace Player
{
	public class GamePlayer : IDisposable
	{
		public const float FrameTime = 1f / 30f;

		public GameServer.Server Server;
		public string ServerUrl;
		public GameMain Main;
		public OrthoCamera Camera;
		public int Frame;

		public GamePlayer(string dataDir, string serverUrl = null, RuntimePlatform platform = RuntimePlatform.Android, int width = 1280, int height = 720, string serverData = null, string serverState = null)
		{
			Directory.CreateDirectory(dataDir);
			Application.persistentDataPath = Path.GetFullPath(dataDir);
			Application.temporaryCachePath = Path.Combine(Application.persistentDataPath, "cache");
			Application.platform = platform;
			Screen.width = width;
			Screen.height = height;

			if (serverUrl == null)
			{
				Server = new GameServer.Server();
				serverUrl = Server.Start(serverData, serverState);
			}
			ServerUrl = serverUrl;

			GameObject cameraObject = new GameObject("Main Camera");
			cameraObject.AddComponent<UnityEngine.Camera>();
			Camera = cameraObject.AddComponent<OrthoCamera>();

			// The scene's plug-in object that the permissions manager finds.
			new GameObject("PermissionsPlugin").AddComponent<PermissionsPluginInterface>();

			GameObject gameObject = new GameObject("Game");
			Main = gameObject.AddComponent<GameMain>();
			Main.ServerURL = serverUrl;
		}

		/// <summary>
		/// Runs n frames of 1/30 s; with realTime they are paced at 30 a second of wall clock.
		/// onFrame runs before each frame with the frame's number.
		/// </summary>
		public void RunFrames(int n, bool realTime = false, Action<int> onFrame = null)
		{
			Stopwatch clock = Stopwatch.StartNew();
			for (int i = 0; i < n; i++)
			{
				if (onFrame != null)
				{
					onFrame(Frame);
				}
				HostLoop.Tick(FrameTime);
				Frame++;
				if (realTime)
				{
					int wait = (int)((i + 1) * FrameTime * 1000 - clock.ElapsedMilliseconds);
					if (wait > 0)
					{
						Thread.Sleep(wait);
					}
				}
				else
				{
					// The server's replies arrive by the next frame, as on a fast network, so a run
					// does not hang on how fast this machine answers.
					Stopwatch wait = Stopwatch.StartNew();
					do
					{
						Thread.Sleep(1);
					}
					while (HttpJob.Pending > 0 && wait.ElapsedMilliseconds < 2000);
				}
			}
		}

		/// <summary>
		/// Runs frames until the condition holds or maxFrames have run; true when it held.
		/// </summary>
		public bool RunUntil(Func<bool> condition, int maxFrames)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
				{
					return true;
				}
				RunFrames(1);
			}
			return condition();
		}

		/// <summary>
		/// Clicks at a point given in the game's units, y measured down from the top as Dump prints.
		/// </summary>
		public void Click(float x, float y)
		{
			HostInput.Click(x * Camera.scale, (Camera.resolution.y - y) * Camera.scale);
		}

		/// <summary>
		/// One input line without its frame: `click|press|move|release X Y` (press holds mouse button 0
		/// until release), `key KEYCODE`, `type TEXT` (the rest of the line), `pause` or `resume` (the app).
		/// </summary>
		public void Input(string line)
		{
			string[] e = line.Split(' ', 2);
			string[] xy = e.Length > 1 ? e[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : null;
			switch (e[0])
			{
				case "click": Click(float.Parse(xy[0]), float.Parse(xy[1])); break;
				case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), xy[0])); break;
				case "press":
				case "move":
				case "release":
					HostInput.SetMousePosition(float.Parse(xy[0]) * Camera.scale, (Camera.resolution.y - float.Parse(xy[1])) * Camera.scale);
					if (e[0] != "move")
					{
						HostInput.SetMouseButton(0, e[0] == "press");
					}
					break;
				case "type": HostInput.TypeText(e.Length > 1 ? e[1] : string.Empty); break;
				case "pause": HostLoop.SendApplicationPause(true); break;
				case "resume": HostLoop.SendApplicationPause(false); break;
			}
		}

		public void Key(KeyCode key)
		{
			HostInput.PressKey(key);
		}

		public string Dump()
		{
			StringBuilder sb = new StringBuilder();
			if (Drawable.Root != null)
			{
				Dump(Drawable.Root, 0, sb);
			}
			return sb.ToString();
		}

		private void Dump(Drawable d, int depth, StringBuilder sb)
		{
			if (!d.Visible)
			{
				return;
			}
			Rect r = ScreenBounds(d);
			string graphic = d.Graphic != null ? d.Graphic.Name : string.Empty;
			string text = d.GetText();
			sb.Append(new string(' ', depth * 2)).Append(d.GetType().Name);
			if (!string.IsNullOrEmpty(d.name)) sb.Append(" name=").Append(d.name);
			if (!string.IsNullOrEmpty(graphic)) sb.Append(" graphic=").Append(graphic);
			if (!string.IsNullOrEmpty(text)) sb.Append(" text=\"").Append(text.Replace("\n", "\\n")).Append('"');
			sb.AppendFormat(" rect=({0:0},{1:0},{2:0},{3:0})", r.x, r.y, r.width, r.height).Append('\n');
			for (int i = 0; i < d.NumChildren; i++)
			{
				Dump(d.getChildAt(i), depth + 1, sb);
			}
		}

		/// <summary>
		/// Where the drawable and its visible children lie on the screen: each one's own mesh through
		/// its transform (scale and rotation included), merged. One with nothing to show gives its
		/// position and no size.
		/// </summary>
		private static Rect ScreenBounds(Drawable d)
		{
			Rect own = d.GetSprite().GetRect();
			Rect r = own.width != 0 ? d.LocalRectToGlobal(own) : new Rect(d.ScreenX, d.ScreenY, 0, 0);
			bool any = own.width != 0;
			for (int i = 0; i < d.NumChildren; i++)
			{
				Drawable child = d.getChildAt(i);
				if (!child.Visible)
				{
					continue;
				}
				Rect c = ScreenBounds(child);
				if (c.width == 0 && c.height == 0)
				{
					continue;
				}
				if (any)
				{
					float xMin = Mathf.Min(r.xMin, c.xMin), yMin = Mathf.Min(r.yMin, c.yMin);
					c = new Rect(xMin, yMin, Mathf.Max(r.xMax, c.xMax) - xMin, Mathf.Max(r.yMax, c.yMax) - yMin);
				}
				r = c;
				any = true;
			}
			return r;
		}

		public void Dispose()
		{
			if (Server != null)
			{
				Server.Stop();
			}
		}
	}
}
