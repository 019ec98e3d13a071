// Replacement backend (stands in for the app's server): user records, access/refresh tokens, the current user.
using System.Text.Json.Nodes;

namespace Server
{
	/// <summary>
	/// Users live in Db.Users as the /api/me object plus internal keys (_password, _verified, _verify_token,
	/// _first_login, _demo). Tokens live in Db.T("tokens"): one row per session {_uid, _access, _refresh, _exp}.
	/// </summary>
	public static class Accounts
	{
		/// <summary>Access-token lifetime, from seed auth.access_ttl_seconds (default one hour).</summary>
		public static int AccessTtl => Db.Seed.Obj("auth").Int("access_ttl_seconds", 3600);

		/// <summary>
		/// Creates a user from {email, password, pseudo, firstname?, lastname?, verified?, onboarded?, demo?, global_roles?}.
		/// A new unverified user gets a verification token; its link is logged (the mail stand-in).
		/// </summary>
		public static JsonObject Create(JsonObject s)
		{
			var u = new JsonObject
			{
				["email"] = s.Str("email"),
				["profile"] = new JsonObject
				{
					["pseudo"] = s.Str("pseudo"), ["firstname"] = s.Str("firstname"), ["lastname"] = s.Str("lastname"),
					["birthdate"] = null, ["avatar_url"] = null, ["gender"] = null, ["university"] = null, ["formation"] = null,
					["hobbies"] = null, ["emotion"] = null, ["calendar"] = null, ["can_talk"] = "Open",
				},
				["avatar"] = new JsonObject { ["url"] = null, ["updated_at"] = null },
				["energy_settings"] = new JsonObject
				{
					["max_per_day"] = 20, ["max_per_event"] = 5, ["threshold_per_day"] = 15, ["threshold_per_week"] = 80,
					["display_in_agenda"] = true, ["pause_reminders_per_day"] = 2,
				},
				["establishment"] = null,
				["global_roles"] = s.Arr("global_roles")?.DeepClone() ?? new JsonArray("student"),
				["is_admin"] = false, ["is_developer"] = s.Bool("is_developer"),
				["phone"] = null, ["phone_verified"] = false, ["sms_consent"] = false,
				["_password"] = s.Str("password"),
				["_verified"] = s.Bool("verified"),
				["_first_login"] = !s.Bool("onboarded"),
				["_demo"] = s.Bool("demo"),
			};
			Db.Users.Add(0, u);
			u["_uid"] = u.Int("id");
			if (!u.Bool("_verified")) SendVerification(u);
			return u;
		}

		/// <summary>Gives the user a fresh verification token and logs the link (no mail is sent).</summary>
		public static void SendVerification(JsonObject u)
		{
			u["_verify_token"] = Api.Token(12);
			Console.WriteLine($"[mail] verify {u.Str("email")}: GET /auth/verify?token={u.Str("_verify_token")}");
		}

		/// <summary>A user by email or pseudo (case-insensitive), or null.</summary>
		public static JsonObject Find(string identifier)
		{
			string id = (identifier ?? "").Trim();
			return Db.Users.Rows.FirstOrDefault(u => string.Equals(u.Str("email"), id, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(u.Obj("profile").Str("pseudo"), id, StringComparison.OrdinalIgnoreCase));
		}

		public static JsonObject User(int id) => Db.Users.Find(id);

		/// <summary>Issues a token pair and returns the session payload the app's AuthManager reads.</summary>
		public static JsonObject Session(JsonObject user, bool newAccount = false)
		{
			var t = Db.T("tokens").Add(user.Int("id"), new JsonObject
			{
				["_access"] = Api.Token(), ["_refresh"] = Api.Token(),
				["_exp"] = DateTime.UtcNow.AddSeconds(AccessTtl).ToString("o"),
			});
			return new JsonObject
			{
				["access_token"] = t.Str("_access"), ["refresh_token"] = t.Str("_refresh"), ["token_type"] = "Bearer",
				["expires_in"] = AccessTtl, ["first_login"] = user.Bool("_first_login"), ["new_account"] = newAccount,
				["user"] = user.DeepClone(),
			};
		}

		/// <summary>Swaps a refresh token for a new pair (the refresh token is spent); 401 when unknown.</summary>
		public static JsonObject Refresh(string refresh)
		{
			var t = Db.T("tokens").Rows.FirstOrDefault(r => !string.IsNullOrEmpty(refresh) && r.Str("_refresh") == refresh)
				?? throw Api.Fail(401, "invalid_refresh_token", "Refresh token is invalid or revoked");
			t["_refresh"] = null; // the old access token stays good until it expires
			return Session(User(t.Int("_uid")) ?? throw Api.Fail(401, "invalid_refresh_token", "User no longer exists"));
		}

		/// <summary>Removes the session of a refresh token; returns it, or null.</summary>
		public static JsonObject Revoke(string refresh)
		{
			var t = Db.T("tokens").Rows.FirstOrDefault(r => !string.IsNullOrEmpty(refresh) && r.Str("_refresh") == refresh);
			if (t != null) Db.T("tokens").Rows.Remove(t);
			return t;
		}

		/// <summary>The id of the caller (Authorization: Bearer); 401 {error, message} when missing, unknown or expired.</summary>
		public static int Uid(this HttpContext c)
		{
			string h = c.Request.Headers.Authorization.ToString();
			string token = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
			if (string.IsNullOrEmpty(token)) throw Api.Fail(401, "unauthorized", "Missing bearer token");
			var t = Db.T("tokens").Rows.FirstOrDefault(r => r.Str("_access") == token);
			if (t == null || User(t.Int("_uid")) == null) throw Api.Fail(401, "invalid_token", "Access token is invalid");
			if (DateTime.Parse(t.Str("_exp"), null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow)
				throw Api.Fail(401, "token_expired", "Access token has expired");
			return t.Int("_uid");
		}

		/// <summary>The caller's user record (see Uid).</summary>
		public static JsonObject Me(this HttpContext c) => User(c.Uid());

		/// <summary>A user's display name: "firstname lastname", else the pseudo.</summary>
		public static string DisplayName(JsonObject u)
		{
			var p = u?.Obj("profile");
			string full = ((p.Str("firstname") ?? "") + " " + (p.Str("lastname") ?? "")).Trim();
			return full.Length > 0 ? full : p.Str("pseudo") ?? "";
		}

		/// <summary>A user's avatar URL (relative), or null.</summary>
		public static string AvatarUrl(JsonObject u) => u?.Obj("avatar").Str("url");
	}
}
