// The start: `dotnet run --project stubs/Player -- [--frames N] [--input FILE] [--server URL]
// [--platform NAME] [--size WxH] [--data DIR]`. Runs the game at 30 frames a second of real time,
// N frames or until stopped. An input file holds one event a line: `<frame> click <x> <y>`,
// `<frame> key <KeyCode>`, `<frame> dump`.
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
			string input = null, server = null, data = "player-data";
			RuntimePlatform platform = RuntimePlatform.Android;
			int width = 1280, height = 720;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--frames": frames = int.Parse(args[i + 1]); break;
					case "--input": input = args[i + 1]; break;
					case "--server": server = args[i + 1]; break;
					case "--platform": platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), args[i + 1]); break;
					case "--data": data = args[i + 1]; break;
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

			Dictionary<int, List<string[]>> events = new Dictionary<int, List<string[]>>();
			if (input != null)
			{
				foreach (string line in File.ReadAllLines(input))
				{
					string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length < 2 || parts[0].StartsWith("#"))
					{
						continue;
					}
					int frame = int.Parse(parts[0]);
					if (!events.ContainsKey(frame))
					{
						events[frame] = new List<string[]>();
					}
					events[frame].Add(parts);
				}
			}

			using (GamePlayer player = new GamePlayer(data, server, platform, width, height))
			{
				Console.WriteLine("server: " + player.ServerUrl);
				player.RunFrames(frames, true, (frame) =>
				{
					if (!events.ContainsKey(frame))
					{
						return;
					}
					foreach (string[] e in events[frame])
					{
						switch (e[1])
						{
							case "click": player.Click(float.Parse(e[2]), float.Parse(e[3])); break;
							case "key": player.Key((KeyCode)Enum.Parse(typeof(KeyCode), e[2])); break;
							case "dump": Console.Write("--- dump at frame " + frame + "\n" + player.Dump()); break;
						}
					}
				});
			}
			return 0;
		}
	}
}
