// Replacement backend (stands in for the app's server): accounts and sessions (§2.2 of the contract).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class AuthEndpoints
	{
		public static void MapAuth(this WebApplication app)
		{
			app.Post("/login", c =>
			{
				var b = c.Body();
				var u = Accounts.Find(b.Str("identifier"));
				if (u == null || u.Str("_password") != b.Str("password")) throw Api.Fail(401, "invalid_credentials", "Wrong identifier or password");
				if (!u.Bool("_verified")) throw Api.Fail(403, "email_not_verified", "Email address not verified yet");
				return Accounts.Session(u);
			});
			app.Post("/register", c =>
			{
				var b = c.Body();
				string email = b.Str("email")?.Trim(), pseudo = b.Str("pseudo")?.Trim();
				if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(pseudo) || string.IsNullOrEmpty(b.Str("password")))
					throw Api.Bad("pseudo, email and password are required");
				if (Accounts.Find(email) != null) throw Api.Fail(409, "email_taken", "This email is already used");
				if (Accounts.Find(pseudo) != null) throw Api.Fail(409, "pseudo_taken", "This pseudo is already used");
				var u = Accounts.Create(new JsonObject { ["email"] = email, ["pseudo"] = pseudo, ["password"] = b.Str("password"), ["verified"] = Db.Seed.Obj("auth").Bool("auto_verify") });
				return new JsonObject { ["id"] = u.Int("id"), ["email"] = email, ["verification_required"] = !u.Bool("_verified") };
			});
			// The link a verification mail would carry (logged by the server at register / resend).
			app.Get("/auth/verify", c =>
			{
				var u = Db.Users.Rows.FirstOrDefault(r => r.Str("_verify_token") != null && r.Str("_verify_token") == c.Q("token")) ?? throw Api.NotFound("verification token");
				u["_verified"] = true;
				u.Remove("_verify_token");
				return "Email verified.";
			});
			app.Post("/auth/forgot", c =>
			{
				var u = Accounts.Find(c.Body().Str("identifier"));
				if (u != null) Console.WriteLine($"[mail] password reset requested for {u.Str("email")}");
				return null;
			});
			app.Post("/auth/resend-verification", c =>
			{
				var u = Accounts.Find(c.Body().Str("identifier"));
				if (u != null && !u.Bool("_verified")) Accounts.SendVerification(u);
				return null;
			});
			// No Google/Apple keys here: every id_token is one the server can't verify.
			app.Post("/auth/google", c => throw Api.Fail(401, "google_invalid_token", "Google id_token could not be verified"));
			app.Post("/auth/apple", c => throw Api.Fail(401, "apple_invalid_token", "Apple id_token could not be verified"));
			app.Post("/auth/refresh", c => Accounts.Refresh(c.Body().Str("refresh_token")));
			app.Post("/auth/logout", c => { Accounts.Revoke(c.Body().Str("refresh_token")); return null; });
			app.Post("/api/demo/session", c =>
			{
				c.Uid();
				var demo = Db.Users.Rows.FirstOrDefault(u => u.Bool("_demo")) ?? throw Api.NotFound("demo account");
				return Accounts.Session(demo);
			});
			app.Get("/api/activate", c => Invite(c.Q("token")).Pick("email", "firstname", "lastname"));
			app.Post("/api/activate", c =>
			{
				var b = c.Body();
				var inv = Invite(b.Str("token"));
				if ((b.Str("password") ?? "").Length < 8) throw Api.Fail(400, "weak_password", "Password must have at least 8 characters");
				var u = Accounts.Find(inv.Str("email")) ?? Accounts.Create(new JsonObject { ["email"] = inv.Str("email"), ["verified"] = true });
				var p = u.Obj("profile");
				p["firstname"] = b.Str("firstname") ?? inv.Str("firstname") ?? p.Str("firstname");
				p["lastname"] = b.Str("lastname") ?? inv.Str("lastname") ?? p.Str("lastname");
				p["pseudo"] = b.Str("pseudo") ?? p.Str("pseudo") ?? inv.Str("email").Split('@')[0];
				u["_password"] = b.Str("password");
				u["_verified"] = true;
				if (inv.Has("global_roles")) u["global_roles"] = inv["global_roles"].DeepClone();
				Db.T("activations").Rows.Remove(inv);
				return Accounts.Session(u, true);
			});
			// Wipes every row the user owns, then the links other users hold to them.
			app.Delete("/api/account", c =>
			{
				int uid = c.Uid();
				Db.Wipe(uid);
				Db.T("relationships").RemoveAll(r => r.Int("to_user_id") == uid);
				foreach (var g in Db.T("groups").Rows) g.Arr("_members").RemoveAll(m => Api.ToInt(m?["user_id"]) == uid);
				return null;
			});
		}

		/// <summary>The unused invite with that token; 404 otherwise.</summary>
		static JsonObject Invite(string token) =>
			Db.T("activations").Rows.FirstOrDefault(r => !string.IsNullOrEmpty(token) && r.Str("token") == token) ?? throw Api.Fail(404, "invalid_token", "Unknown or already used activation token");
	}
}
