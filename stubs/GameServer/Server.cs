// Stands in for the game's server (play server and definitions server in one), which is not
// rebuilt: an HttpListener on 127.0.0.1 at a free port that answers each `call=...` request the
// client sends (form fields in a POST body or a GET query string) with the JSON the client
// reads, from the data folder (definitions.json, new_user.json, coupons.json) and the state of
// the run (kept in a state file too when the host names one).
// No licence or payment is ever granted; checksums and salts the client sends are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
	public partial class Server
	{
		private HttpListener listener;
		private Thread acceptThread;
		private readonly object stateLock = new object();
		private readonly Dictionary<string, Func<Call, Dictionary<string, object>>> calls =
			new Dictionary<string, Func<Call, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Calls answered without a signed-in user (user_id and hash are not looked at).
		/// </summary>
		private readonly HashSet<string> openCalls = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"getPlayServerForDefinitions", "getDefinitions", "getuserdetailsfromplatformid", "getkongdetails",
			"getkongaccountformobile", "reportanalytics", "reportException",
		};

		private readonly List<string> callLog = new List<string>();
		private readonly bool logCalls = Environment.GetEnvironmentVariable("GAMESERVER_LOG") == "1";
		private readonly Dictionary<string, Dictionary<string, object>> nextReplies =
			new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

		private Definitions defs;
		private Dictionary<string, object> newUserDetails;
		private Dictionary<string, object> newUserExtras;
		private Dictionary<string, object> coupons;
		private Accounts accounts;
		private Random random;
		private Account current;
		private string statePath;
		private string savedState;

		public Server()
		{
			RegisterSessionCalls();
			RegisterShopCalls();
			RegisterProgressCalls();
			RegisterLinkCalls();
		}

		/// <summary>
		/// The base URL the server answers on, e.g. "http://127.0.0.1:PORT/"; null until started.
		/// </summary>
		public string Url { get; private set; }

		/// <summary>
		/// Loads the data folder (the "data" folder beside this assembly by default) and the accounts
		/// of the state file if given and present (written back as they change), starts
		/// listening on a free loopback port and returns the base URL.
		/// </summary>
		public string Start(string dataDir = null, string stateFile = null)
		{
			if (listener != null)
			{
				return Url;
			}
			if (dataDir == null)
			{
				dataDir = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "data");
			}
			LoadData(dataDir);
			statePath = stateFile;
			if (statePath != null && File.Exists(statePath))
			{
				savedState = File.ReadAllText(statePath);
				accounts.Read(savedState);
			}

			for (int attempt = 0; ; attempt++)
			{
				int port = FreePort();
				HttpListener l = new HttpListener();
				l.Prefixes.Add("http://127.0.0.1:" + port + "/");
				try
				{
					l.Start();
				}
				catch (HttpListenerException)
				{
					l.Close();
					if (attempt >= 10) throw;
					continue;
				}
				listener = l;
				Url = "http://127.0.0.1:" + port + "/";
				break;
			}

			acceptThread = new Thread(AcceptLoop);
			acceptThread.IsBackground = true;
			acceptThread.Name = "GameServer";
			acceptThread.Start();
			return Url;
		}

		public void Stop()
		{
			HttpListener l = listener;
			listener = null;
			if (l != null)
			{
				try { l.Stop(); } catch (Exception) { }
				l.Close();
			}
			if (acceptThread != null)
			{
				acceptThread.Join(2000);
				acceptThread = null;
			}
			Url = null;
		}

		/// <summary>
		/// The user details of the account that signed in last (its game state as getuserdetails
		/// returns it), or null before anyone signed in. Read or change it between calls.
		/// </summary>
		public Dictionary<string, object> User
		{
			get { lock (stateLock) { return current == null ? null : accounts.Effective(current).Details; } }
		}

		/// <summary>
		/// The user id the client plays as (0 before sign-in).
		/// </summary>
		public int UserId
		{
			get { lock (stateLock) { return current == null ? 0 : accounts.Effective(current).Id; } }
		}

		/// <summary>
		/// The name of every call answered so far, in order (each is also printed when the
		/// environment has GAMESERVER_LOG=1).
		/// </summary>
		public List<string> CallLog
		{
			get { lock (stateLock) { return new List<string>(callLog); } }
		}

		/// <summary>
		/// The next time the named call comes, it is answered with this reply instead of its
		/// handler's (once).
		/// </summary>
		public void ReplyOnce(string call, Dictionary<string, object> reply)
		{
			lock (stateLock) { nextReplies[call] = reply; }
		}

		public int Rubies
		{
			get { lock (stateLock) { return current == null ? 0 : V.Int(V.Get(accounts.Effective(current).Details, "red_rubies")); } }
		}

		public int ChestCount(int chestTypeId)
		{
			lock (stateLock)
			{
				return current == null ? 0 : GetChests(accounts.Effective(current), chestTypeId);
			}
		}

		private void LoadData(string dataDir)
		{
			defs = new Definitions(Path.Combine(dataDir, "definitions.json"));

			Dictionary<string, object> newUser = Json.Parse(File.ReadAllText(Path.Combine(dataDir, "new_user.json"))) as Dictionary<string, object>;
			if (newUser == null)
			{
				throw new InvalidDataException("new_user.json holds no JSON object");
			}
			newUserExtras = new Dictionary<string, object>();
			if (newUser.ContainsKey("details") && newUser["details"] is Dictionary<string, object>)
			{
				newUserDetails = (Dictionary<string, object>)newUser["details"];
				foreach (KeyValuePair<string, object> kv in newUser)
				{
					if (kv.Key != "details" && kv.Key != "success" && kv.Key != "current_time")
					{
						newUserExtras[kv.Key] = kv.Value;
					}
				}
			}
			else
			{
				newUserDetails = newUser;
			}
			NormalizeChests(newUserDetails);

			string couponsPath = Path.Combine(dataDir, "coupons.json");
			coupons = File.Exists(couponsPath) ? Json.Parse(File.ReadAllText(couponsPath)) as Dictionary<string, object> : null;
			coupons = coupons ?? new Dictionary<string, object>();

			random = new Random(20240601);
			accounts = new Accounts(random);
			current = null;
		}

		private static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private void AcceptLoop()
		{
			HttpListener l = listener;
			while (l != null && l.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = l.GetContext();
				}
				catch (Exception)
				{
					break;
				}
				Task.Run(() => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			string body;
			try
			{
				Dictionary<string, string> fields = ReadFields(context.Request);
				// Written inside the lock: a reply may hold parts of the live user state.
				lock (stateLock)
				{
					body = Json.Write(Handle(fields));
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("GameServer: " + e);
				body = Json.Write(Fail("Server error: " + e.Message));
			}

			try
			{
				byte[] bytes = Encoding.UTF8.GetBytes(body);
				context.Response.StatusCode = 200;
				context.Response.ContentType = "application/json; charset=utf-8";
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.OutputStream.Close();
			}
			catch (Exception)
			{
				// The client went away; nothing to answer.
			}
		}

		/// <summary>
		/// The query string's fields, then the urlencoded body's (a body field wins).
		/// </summary>
		private static Dictionary<string, string> ReadFields(HttpListenerRequest request)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			string query = request.Url.Query;
			if (query.StartsWith("?"))
			{
				ParseForm(query.Substring(1), fields);
			}
			if (request.HasEntityBody)
			{
				using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
				{
					ParseForm(reader.ReadToEnd(), fields);
				}
			}
			return fields;
		}

		private static void ParseForm(string form, Dictionary<string, string> fields)
		{
			foreach (string pair in form.Split('&'))
			{
				if (pair.Length == 0) continue;
				int eq = pair.IndexOf('=');
				string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
				string value = eq < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(eq + 1));
				fields[key] = value;
			}
		}

		/// <summary>
		/// Answers one call: its handler's reply, or success false with the reason.
		/// </summary>
		public Dictionary<string, object> Handle(Dictionary<string, string> fields)
		{
			string name;
			if (!fields.TryGetValue("call", out name) || string.IsNullOrEmpty(name))
			{
				return Fail("No call given");
			}
			Func<Call, Dictionary<string, object>> handler;
			if (!calls.TryGetValue(name, out handler))
			{
				return Fail("Unknown call " + name);
			}

			lock (stateLock)
			{
				callLog.Add(name);
				if (logCalls) Console.WriteLine("GameServer: call " + name);
				Dictionary<string, object> once;
				if (nextReplies.TryGetValue(name, out once))
				{
					nextReplies.Remove(name);
					return once;
				}
				Call call = new Call(fields);
				if (!openCalls.Contains(name))
				{
					Account account = accounts.ById(call.Int("user_id"));
					if (account == null || account.Hash != call.Str("hash"))
					{
						return Fail("Invalid user id or hash");
					}
					call.Account = account;
					call.User = accounts.Effective(account);
				}
				Dictionary<string, object> reply = handler(call);
				string state = statePath != null ? accounts.Write() : savedState;
				if (state != savedState)
				{
					savedState = state;
					File.WriteAllText(statePath, state);
				}
				return reply;
			}
		}

		private static Dictionary<string, object> Fail(string reason)
		{
			return new Dictionary<string, object> { { "success", false }, { "failure_reason", reason } };
		}

		private static Dictionary<string, object> Ok()
		{
			return new Dictionary<string, object> { { "success", true } };
		}

		/// <summary>
		/// Seconds added to the server's clock (a host/test setting), so timed things can finish.
		/// </summary>
		public static long ClockOffset;

		private static long Now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset;
		}

		/// <summary>
		/// One request: its form fields and, for calls made as a user, the account that sent it
		/// and the account whose state it plays on.
		/// </summary>
		public class Call
		{
			public readonly Dictionary<string, string> Fields;
			public Account Account;
			public Account User;

			public Call(Dictionary<string, string> fields)
			{
				Fields = fields;
			}

			public bool Has(string key)
			{
				return Fields.ContainsKey(key);
			}

			public string Str(string key)
			{
				string s;
				return Fields.TryGetValue(key, out s) ? s : string.Empty;
			}

			public int Int(string key, int def = 0)
			{
				return Has(key) ? V.Int(Fields[key], def) : def;
			}

			public long Long(string key, long def = 0)
			{
				return Has(key) ? V.Long(Fields[key], def) : def;
			}

			public double Double(string key)
			{
				return V.Double(Str(key));
			}

			public bool Bool(string key)
			{
				return V.Bool(Str(key));
			}
		}
	}
}
