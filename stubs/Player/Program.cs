// The start: `dotnet run --project stubs/Player -- [--frames N] [--input FILE] [--server URL]
// [--platform NAME] [--size WxH] [--data DIR] [--ads] [--portal-user ID:NAME] [--permissions grant|deny]
// [--server-data DIR] [--server-state FILE]`. Runs the game at 30 frames a second of real time,
// N frames or until stopped. An input file holds one event a line: `<frame> click <x> <y>`,
// `<frame> key <KeyCode>`, `<frame> dump`, `<frame> press|move|release <x> <y>`, `<frame> type <text>`,
// `<frame> pause`, `<frame> resume`.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int frames = int.MaxValue;
			string input = null, server = null, data = "player-data", serverData = null, serverState = null;
			RuntimePlatform platform = RuntimePlatform.Android;
			int width = 1280, height = 720;
			for (int i = 0; i < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--frames": frames = int.Parse(args[i + 1]); break;
					case "--input": input = args[i + 1]; break;
					case "--server": server = args[i + 1]; break;
					case "--platform": platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
					case "--ads": Supersonic.RewardedVideoAvailable = true; i--; break;
					case "--server-data": serverData = args[i + 1]; break;
					case "--server-state": serverState = args[i + 1]; break;
					case "--permissions":
						PermissionsPluginInterface.RuntimePermissionsRequired = true;
						PermissionsPluginInterface.GrantWhenAsked = args[i + 1] == "grant";
						break;
					case "--portal-user":
						string[] user = args[i + 1].Split(':', 2);
						KongregateGameObject.SetPortalUser(long.Parse(user[0]), user[1], Guid.NewGuid().ToString("N"));
						break;
					case "--size":
						string[] wh = args[i + 1].Split('x');
						width = int.Parse(wh[0]);
						height = int.Parse(wh[1]);
						break;
					default:
						Console.Error.WriteLine("unknown option " + args[i]);
						return 2;
				}
			}

			Dictionary<int, List<string>> events = new Dictionary<int, List<string>>();
			if (input != null)
			{
				foreach (string line in File.ReadAllLines(input))
				{
					string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length < 2 || parts[0].StartsWith("#"))
					{
						continue;
					}
					int frame = int.Parse(parts[0]);
					if (!events.ContainsKey(frame))
					{
						events[frame] = new List<string>();
					}
					events[frame].Add(parts[1].TrimStart());
				}
			}

			using (GamePlayer player = new GamePlayer(data, server, platform, width, height, serverData, serverState))
			{
				Console.WriteLine("server: " + player.ServerUrl);
				player.RunFrames(frames, true, (frame) =>
				{
					if (!events.ContainsKey(frame))
					{
						return;
					}
					foreach (string e in events[frame])
					{
						if (e.TrimEnd() == "dump")
						{
							Console.Write("--- dump at frame " + frame + "\n" + player.Dump());
						}
						else
						{
							player.Input(e);
						}
					}
				});
			}
			return 0;
		}
	}
}
