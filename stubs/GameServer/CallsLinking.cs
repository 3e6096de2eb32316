// Stands in for the game server's account-linking calls: link codes (one account shows a code,
// another enters it to play on the first one's progress), the portal (Kong) account lookup and
// the links between a device account and a portal account.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	public partial class Server
	{
		private const int LinkCodeSeconds = 3600;

		private void RegisterLinkCalls()
		{
			calls["getlinkcode"] = GetLinkCode;
			calls["validatelinkcode"] = ValidateLinkCode;
			calls["linkaccount"] = LinkAccount;
			calls["resetexternalidlookup"] = ResetExternalIdLookup;
			calls["getkongaccountformobile"] = GetKongAccountForMobile;
			calls["linkkongaccountformobile"] = LinkKongAccountForMobile;
		}

		private static Dictionary<string, object> LinkCodeInfo(Account user, long now)
		{
			return new Dictionary<string, object> { { "code", user.LinkCode }, { "seconds_left", Math.Max(0, user.LinkCodeExpires - now) } };
		}

		private Dictionary<string, object> AccountInfo(Account a)
		{
			return new Dictionary<string, object>
			{
				{ "name", a.Name ?? ("Player " + a.Id) },
				{ "network", a.Network ?? "mobile" },
				{ "internal_user_id", a.Id },
				{ "idols", GetInt(accounts.Effective(a), "reset_currency") },
			};
		}

		private List<object> LinkedAccountsInfo(Account user)
		{
			return accounts.LinkedTo(user).Select(a => (object)AccountInfo(a)).ToList();
		}

		private Dictionary<string, object> GetLinkCode(Call call)
		{
			Account user = call.User;
			long now = Now();
			if ((user.LinkCode == null || user.LinkCodeExpires <= now) && call.Int("create_if_not_found") == 1)
			{
				const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
				char[] code = new char[8];
				for (int i = 0; i < code.Length; i++)
				{
					code[i] = letters[random.Next(letters.Length)];
				}
				user.LinkCode = new string(code);
				user.LinkCodeExpires = now + LinkCodeSeconds;
			}
			Dictionary<string, object> reply = Ok();
			if (user.LinkCode != null && user.LinkCodeExpires > now)
			{
				reply["link_code"] = LinkCodeInfo(user, now);
			}
			return reply;
		}

		/// <summary>
		/// The account a code entered here would link to, or why it cannot.
		/// </summary>
		private Account LinkTarget(Call call, out string message)
		{
			Account owner = accounts.ByLinkCode(call.Str("link_code").Trim(), Now());
			message = null;
			if (owner == null)
			{
				message = "That code is not valid or has expired";
			}
			else if (accounts.Effective(owner) == call.User)
			{
				message = "That code belongs to this account";
			}
			return message == null ? owner : null;
		}

		private Dictionary<string, object> ValidateLinkCode(Call call)
		{
			string message;
			Account owner = LinkTarget(call, out message);
			Dictionary<string, object> reply = Ok();
			reply["code_ok"] = owner != null;
			reply["message"] = message ?? string.Empty;
			return reply;
		}

		/// <summary>
		/// This account plays on the code owner's account from now on.
		/// </summary>
		private Dictionary<string, object> LinkAccount(Call call)
		{
			string message;
			Account owner = LinkTarget(call, out message);
			Dictionary<string, object> reply = Ok();
			if (owner == null)
			{
				reply["okay"] = false;
				reply["message"] = message;
				return reply;
			}
			Link(call.Account, owner);
			owner.LinkCode = null;
			reply["okay"] = true;
			return reply;
		}

		private void Link(Account from, Account to)
		{
			Account target = accounts.Effective(to);
			if (target == from || accounts.Effective(from) == target)
			{
				return;
			}
			from.LinkedTo = target.Id;
			Dictionary<string, object> info = new Dictionary<string, object>
			{
				{ "to_internal_user_id", target.Id }, { "to_platform", target.Network ?? "mobile" }, { "to_name", target.Name ?? string.Empty },
				{ "from_platform", from.Network ?? "mobile" }, { "from_name", from.Name ?? string.Empty },
			};
			AddHistory(from, 13, info);
			AddHistory(target, 13, (Dictionary<string, object>)Json.Copy(info));
		}

		/// <summary>
		/// Undoes the links made onto this account: those accounts play on their own again.
		/// </summary>
		private Dictionary<string, object> ResetExternalIdLookup(Call call)
		{
			foreach (Account a in accounts.All)
			{
				if (a.LinkedTo == call.User.Id)
				{
					a.LinkedTo = 0;
				}
			}
			return Ok();
		}

		private Dictionary<string, object> GetKongAccountForMobile(Call call)
		{
			Account kong = accounts.ByKong(call.Long("kong_id"));
			Dictionary<string, object> reply = Ok();
			if (kong == null)
			{
				reply["has_account"] = false;
				return reply;
			}
			Account user = accounts.Effective(kong);
			List<Account> linked = accounts.LinkedTo(user);
			Dictionary<string, object> info = new Dictionary<string, object>();
			foreach (Account a in linked.Concat(new[] { kong }).Distinct())
			{
				info["" + a.Id] = AccountInfo(a);
			}
			reply["has_account"] = true;
			reply["can_link_mobile_to_kong"] = true;
			reply["can_link_kong_to_mobile"] = kong.LinkedTo == 0 && linked.Count == 1;
			reply["kong_internal_id"] = "" + kong.Id;
			reply["kong_internal_id_linked"] = "" + user.Id;
			reply["linked_from_user_ids"] = linked.Where(a => a != user).Select(a => (object)("" + a.Id)).ToList();
			reply["account_info"] = info;
			return reply;
		}

		/// <summary>
		/// Links the device account (the sender) onto the portal account, or the portal account
		/// onto the device account.
		/// </summary>
		private Dictionary<string, object> LinkKongAccountForMobile(Call call)
		{
			Account kong = accounts.ByKong(call.Long("kong_id"));
			Dictionary<string, object> reply = Ok();
			if (kong == null || string.IsNullOrEmpty(call.Str("game_auth_token")))
			{
				reply["okay"] = false;
				return reply;
			}
			if (call.Int("linking_mobile_to_kong") == 1)
			{
				Link(call.Account, kong);
			}
			else
			{
				Link(kong, call.Account);
			}
			reply["okay"] = true;
			return reply;
		}
	}
}
