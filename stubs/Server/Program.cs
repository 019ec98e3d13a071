// Replacement backend (stands in for the app's server): builds the app, loads the seed, maps every family.
using Server.Endpoints;

namespace Server
{
	public static class ServerApp
	{
		/// <summary>Builds the server (tests call this in process, then StartAsync).</summary>
		public static WebApplication Build(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
			var app = builder.Build();
			app.UseWebSockets();
			Db.Load();
			app.MapStartup();
			app.MapAuth();
			app.MapMe();
			app.MapSettings();
			app.MapNotifications();
			app.MapTags();
			app.MapCalendar();
			app.MapTodo();
			app.MapDocuments();
			Hub.Map(app);
			app.MapContacts();
			app.MapGroups();
			app.MapMessaging();
			app.MapAlerts();
			app.MapWellness();
			app.MapReflective();
			app.MapAmbiances();
			app.MapTts();
			return app;
		}

		public static void Main(string[] args) => Build(args).Run();
	}
}
