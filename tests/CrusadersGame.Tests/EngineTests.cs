/*
 * Tests engine parts inside the running game, driven frame by frame through the shared GamePlayer.
 * Clicks go to the centre of a drawable's screen rectangle. Dialogs are found by scanning the
 * root's children named DialogLayer for active dialogs of a given full type name. Server calls go
 * to a Loopback HttpListener, with GameSettings.WebRoot pointed at it only while the request is
 * made. Message and error boxes stay up in the shared game, so tests close them before and after,
 * and several tests compare the host loop's exception count before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CrusadersGame.User;
using Engine;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.Network;
using Engine.Utilities;
using UnityEngine;
using Xunit;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The engine's own parts inside the started game: a button clicked through the mouse, a
	/// dialog shown and hidden, a server call over loopback and the error branches of its reply.
	/// </summary>
	[Collection("game")]
	public class EngineTests
	{
		private readonly GameFixture game;

		public EngineTests(GameFixture game)
		{
			this.game = game;
		}

		private void ClickOn(Drawable d)
		{
			Rect r = d.ScreenRect;
			game.Player.Click(r.center.x, r.center.y);
			// Three frames give the game time to handle the press and release.
			game.Player.RunFrames(3);
		}

		[Fact]
		public void ButtonClickedThroughTheMouseFiresOnClickOnceAndNotWhenDisabled()
		{
			DrawableButton button = new DrawableButton("EngineTestButton", "Go");
			int clicks = 0;
			button.OnClick += () => clicks++;
			// The button goes straight onto the root and is removed in the finally block, so later
			// tests never meet it.
			Drawable.Root.addChild(button);
			button.X = 1100;
			button.Y = 250;
			try
			{
				// One frame passes before the first click.
				game.Player.RunFrames(1);
				ClickOn(button);
				Assert.Equal(1, clicks);

				// A disabled button ignores the click, so the count stays at 1.
				button.Enabled = false;
				ClickOn(button);
				Assert.Equal(1, clicks);
			}
			finally
			{
				Drawable.Root.removeChild(button);
			}
		}

		[Fact]
		public void MessageBoxShownThroughTheDialogManagerClosesOnOkAndIsHandedOutAgain()
		{
			CloseBoxes();
			int before = HostLoopExceptions();
			bool? answer = null;
			Dialog box = DialogManager.Instance.ShowMessageBox("Engine test", "Yes", "No", (ok) => answer = ok);
			game.Player.RunFrames(20);
			// Exactly one message box is active, and it is the one just shown.
			Assert.Equal(new List<Dialog> { box }, Shown("Engine.Dialogs.MessageBox"));

			ClickOn(FindButton(box, "Yes"));
			game.Player.RunFrames(20);

			Assert.True(answer);
			Assert.False(box.Active);
			Assert.False(box.HasParent);
			// After hiding, the manager hands back the same instance for the next request of that
			// type.
			Assert.Same(box, DialogManager.Instance.GetDialog("Engine.Dialogs.MessageBox", DialogManager.UseLayer.Dialogs));
			Assert.Equal(before, HostLoopExceptions());
		}

		[Fact]
		public void JSONRequestPostsItsVariablesAndHandsBackTheParsedReply()
		{
			using (Loopback server = new Loopback(200, "{\"success\":true,\"value\":7}"))
			{
				Dictionary<string, object> reply = null;
				JSONRequest request = new JSONRequest();
				request.Variables["call"] = "engineTest";
				server.Send(game.Player, request, (j) => ServerRequestsEngine.Instance.ParseAndCallBack(j, (r) => reply = r));
				Assert.True(game.Player.RunUntil(() => reply != null, 300));

				// The integer comes back as long, the parser's type for JSON integers.
				Assert.Equal(7L, reply["value"]);
				// Bodies are URL-decoded by the server thread, so the variables can be matched as
				// plain text.
				Assert.Contains("call=engineTest", server.Bodies[0]);
				Assert.Contains("request_id=", server.Bodies[0]);
			}
		}

		[Fact]
		public void ASwitchPlayServerReplySendsTheCallAgainToTheNewServerWithRequestIdsStartedAgain()
		{
			// The second server is made first so that its Url can go into the first server's
			// switch reply.
			using (Loopback second = new Loopback(200, "{\"success\":true,\"value\":2}"))
			using (Loopback first = new Loopback(200, "{\"success\":true,\"switch_play_server\":\"" + second.Url + "\"}"))
			{
				Dictionary<string, object> reply = null;
				first.Send(game.Player, new JSONRequest { Variables = { ["call"] = "engineTest" } },
					(j) => ServerRequestsEngine.Instance.ParseAndCallBack(j, (r) => reply = r), true);
				Assert.True(game.Player.RunUntil(() => reply != null, 300));

				Assert.Equal(2L, reply["value"]);
				// Appending & lets request_id=1& match when the id is the last field, yet not
				// match request_id=12.
				Assert.Contains("request_id=1&", second.Bodies[0] + "&");
			}
		}

		[Fact]
		public void AFailedCallIsRetriedThenAnsweredAsInternetErrorWithAMessageAndANullReply()
		{
			CloseBoxes();
			using (Loopback server = new Loopback(500, "down"))
			{
				bool called = false;
				Dictionary<string, object> reply = new Dictionary<string, object>();
				JSONRequest request = new JSONRequest();
				request.Variables["call"] = "engineTest";
				// One retry means two posts in all: the first try plus one retry.
				request.RetryTimes = 1;
				// untilDone runs frames until the callback has run, so the asserts below see its
				// result.
				server.Send(game.Player, request, (j) => ServerRequestsEngine.Instance.ParseAndCallBack(j, (r) => { called = true; reply = r; }), true);

				Assert.True(called);
				// The reply starts as a non-null dictionary, so Null shows that the callback was
				// handed null.
				Assert.Null(reply);
				Assert.Equal(2, server.Bodies.Count);
				Assert.Contains("Unable to contact server", ActiveText("Engine.Dialogs.MessageBox"));
				// A failed connection shows only a message box, unlike error code 22, which also
				// raises an error box.
				Assert.Empty(Shown("Engine.Dialogs.ErrorBox"));
			}
			CloseBoxes();
		}

		[Fact]
		public void ErrorCode22ShowsTheServersMessageInABoxAndAnErrorBoxAndHandsBackNull()
		{
			CloseBoxes();
			using (Loopback server = new Loopback(200, "{\"success\":false,\"error_code\":22,\"failure_reason\":\"Down for maintenance\"}"))
			{
				bool called = false;
				Dictionary<string, object> reply = new Dictionary<string, object>();
				server.Send(game.Player, new JSONRequest { Variables = { ["call"] = "engineTest" } },
					(j) => ServerRequestsEngine.Instance.ParseAndCallBack(j, (r) => { called = true; reply = r; }), true);

				Assert.True(called);
				Assert.Null(reply);
				Assert.Contains("Down for maintenance", ActiveText("Engine.Dialogs.MessageBox"));
				// Assert.Single fails unless exactly one error box is shown.
				Dialog errorBox = Assert.Single(Shown("Engine.Dialogs.ErrorBox"));

				// The error box keeps the message for a click on its icon.
				ClickOn(errorBox);
				// The click opens a second message box with the same text, so two are active.
				Assert.Equal(2, Shown("Engine.Dialogs.MessageBox").FindAll((d) => TextOf(d).Contains("Down for maintenance")).Count);
			}
			CloseBoxes();
		}

		[Fact]
		public void AnOutdatedInstanceGoesOnlyToTheGamesErrorCallbackWhoseOkStartsTheSessionAgain()
		{
			CloseBoxes();
			int before = HostLoopExceptions();
			using (Loopback server = new Loopback(200, "{\"success\":false,\"failure_reason\":\"Outdated instance id\"}"))
			{
				bool called = false;
				server.Send(game.Player, new JSONRequest { Variables = { ["call"] = "engineTest" } },
					(j) => ServerRequests.Instance.ParseAndCallBack(j, (r) => called = true), true);

				Assert.False(called);
				Assert.Empty(Shown("Engine.Dialogs.ErrorBox"));
			}
			// The box stays up after the server is disposed; its OK button is tested next.
			Dialog box = Shown("Engine.Dialogs.MessageBox").Find((d) => TextOf(d).Contains("Your session was lost"));
			Assert.NotNull(box);

			game.Player.RunFrames(20);
			ClickOn(FindButton(box, "OK"));
			// OK restarts the session; the wait ends when the box is gone and a new controller has
			// an area.
			Assert.True(game.Player.RunUntil(() => !box.Active && game.Controller != null && game.Controller.Area != null, 600));
			// Extra frames after the restart, so that any exception it throws is counted.
			game.Player.RunFrames(60);
			Assert.Equal(before, HostLoopExceptions());
		}

		[Fact]
		public void ATimerOrTweenPausedThenStoppedRunsWhenStartedAgain()
		{
			bool finished = false;
			// The timer and tween are paused, stopped and started again to check that a stop
			// clears the paused state.
			SimpleTimer timer = new SimpleTimer(10, () => { });
			timer.Pause();
			timer.Stop();
			timer.Start(0.1f, () => finished = true);

			float value = 0;
			SimpleTween tween = new SimpleTween((v) => { }, SimpleTween.TweenType.EaseLinear, 0, 1, 10);
			tween.Pause();
			tween.Stop();
			// Init reuses the stopped tween with a new callback, duration and ease; the last value
			// it hands out is expected to be exactly 1.
			tween.Init((v) => value = v, SimpleTween.EaseLinear, 0, 1, 0.1f);
			try
			{
				game.Player.RunFrames(10);
				Assert.True(finished);
				Assert.Equal(1f, value);
			}
			finally
			{
				// Stopped again in case an assert failed, so they do not keep running in later
				// tests.
				timer.Stop();
				tween.Stop();
			}
		}

		[Fact]
		public void TextWithAnEmojiIsLaidOutInABitmapFont()
		{
			Drawable text = new Drawable();
			try
			{
				// The emoji lies outside the Basic Multilingual Plane, so C# holds it as a
				// surrogate pair; one line and a width above zero are expected.
				text.SetText("Hero \U0001F600 wins");
				Assert.Equal(1, text.NumTextLines);
				Assert.True(text.TextWidth > 0);
			}
			finally
			{
				text.Destroy();
			}
		}

		private static int HostLoopExceptions()
		{
			return UnityEngine.Internal.HostLoop.ExceptionCount;
		}

		private static DrawableButton FindButton(Drawable parent, string label)
		{
			// Searches direct children only and throws when no button has the label.
			for (int i = 0; i < parent.NumChildren; i++)
			{
				if (parent.getChildAt(i) is DrawableButton b && b.Text.GetText() == label)
				{
					return b;
				}
			}
			throw new InvalidOperationException("no button " + label);
		}

		private static string TextOf(Drawable d)
		{
			// Depth first: a drawable's text, then each child's text after a | separator; empty
			// texts still add a separator.
			StringBuilder sb = new StringBuilder(d.GetText());
			for (int i = 0; i < d.NumChildren; i++)
			{
				sb.Append('|').Append(TextOf(d.getChildAt(i)));
			}
			return sb.ToString();
		}

		private static List<Dialog> Shown(string typeName)
		{
			List<Dialog> shown = new List<Dialog>();
			for (int l = 0; l < Drawable.Root.NumChildren; l++)
			{
				Drawable layer = Drawable.Root.getChildAt(l);
				// Only layers named DialogLayer are searched, and only active dialogs whose full
				// type name matches exactly.
				for (int i = 0; layer.name == "DialogLayer" && i < layer.NumChildren; i++)
				{
					if (layer.getChildAt(i) is Dialog d && d.Active && d.GetType().FullName == typeName)
					{
						shown.Add(d);
					}
				}
			}
			return shown;
		}

		private static string ActiveText(string typeName)
		{
			return string.Join("|", Shown(typeName).ConvertAll(TextOf));
		}

		/// <summary>
		/// Closes the message and error boxes left by other tests (or this one).
		/// </summary>
		private static void CloseBoxes()
		{
			// Shown returns a new list, so hiding dialogs during the loop does not change the list
			// being walked.
			foreach (Dialog d in Shown("Engine.Dialogs.MessageBox")) d.Hide(true);
			foreach (Dialog d in Shown("Engine.Dialogs.ErrorBox")) d.Hide(true);
		}

		/// <summary>
		/// A server on a free loopback port answering every request with one status and body,
		/// keeping the posted bodies. Send points the game's WebRoot at it for the call only.
		/// </summary>
		private class Loopback : IDisposable
		{
			private readonly HttpListener listener = new HttpListener();
			/// <summary>
			/// Filled by the server thread under a lock on the list itself.
			/// </summary>
			public readonly List<string> Bodies = new List<string>();
			public readonly string Url;
			private readonly int status;
			private readonly string body;

			public Loopback(int status, string body)
			{
				this.status = status;
				this.body = body;
				// Binding port 0 makes the system pick a free port, which is released at once and
				// then handed to the HttpListener.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				Url = "http://127.0.0.1:" + port + "/";
				listener.Prefixes.Add(Url);
				listener.Start();
				// A background thread does not keep the test process alive.
				new Thread(Serve) { IsBackground = true }.Start();
			}

			private void Serve()
			{
				try
				{
					// Serves until Dispose closes the listener; GetContext then throws, and the
					// catch ends the thread.
					while (true)
					{
						HttpListenerContext c = listener.GetContext();
						using (StreamReader reader = new StreamReader(c.Request.InputStream))
						{
							// Decoded here so that tests can look for plain strings in the form
							// body.
							string posted = WebUtility.UrlDecode(reader.ReadToEnd());
							lock (Bodies) Bodies.Add(posted);
						}
						byte[] bytes = Encoding.UTF8.GetBytes(body);
						c.Response.StatusCode = status;
						c.Response.OutputStream.Write(bytes, 0, bytes.Length);
						c.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			}

			/// <summary>
			/// Makes the request against this server; with untilDone the frames run (WebRoot kept
			/// here for the retries) until the callback has run.
			/// </summary>
			public void Send(Player.GamePlayer player, JSONRequest request, Action<JSONRequest> callback, bool untilDone = false)
			{
				// The game's WebRoot is saved and put back in finally, so other calls keep their
				// server even if an assert fails.
				string webRoot = GameSettings.WebRoot;
				bool done = false;
				GameSettings.WebRoot = Url;
				try
				{
					// The wrapper sets done before the caller's callback runs, so the wait below
					// ends even if that callback throws.
					request.MakeBuiltRequest((j) => { done = true; callback(j); }, string.Empty, 0);
					if (untilDone)
					{
						// Without untilDone, Send returns at once and the caller waits for the
						// reply itself.
						Assert.True(player.RunUntil(() => done, 300));
					}
				}
				finally
				{
					GameSettings.WebRoot = webRoot;
				}
			}

			public void Dispose()
			{
				listener.Close();
			}
		}
	}
}
