using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.WebServices;
using ExternalTools.Common.Tools;
using UnityEngine;
using Xunit;

namespace App.Tests
{
	/// <summary>
	/// First-commit request classes run as coroutines on the player loop against a local HTTP listener, reached
	/// through BACKEND_URL (the app's hosts are under .example).
	/// </summary>
	[Collection("Engine")]
	public class WebServiceTests : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly string _previousBackend = Environment.GetEnvironmentVariable("BACKEND_URL");
		readonly List<string> _received = new List<string>();
		int _status = 200;
		string _body = "{}";

		public WebServiceTests()
		{
			EngineHost.Reset();
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			_listener.Start();
			Environment.SetEnvironmentVariable("BACKEND_URL", "http://127.0.0.1:" + port);
			Task.Run(Serve);
		}

		public void Dispose()
		{
			_listener.Close();
			Environment.SetEnvironmentVariable("BACKEND_URL", _previousBackend);
		}

		/// <summary>Answers each request with the test's status and JSON body, noting method, path, headers and body.</summary>
		async Task Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await _listener.GetContextAsync(); }
				catch (Exception) { return; }
				using (var reader = new StreamReader(context.Request.InputStream))
				{
					string line = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + context.Request.ContentType + " " + context.Request.Headers["Authorization"] + " " + await reader.ReadToEndAsync();
					lock (_received) _received.Add(line);
				}
				byte[] body = Encoding.UTF8.GetBytes(_body);
				context.Response.StatusCode = _status;
				context.Response.ContentType = "application/json; charset=utf-8";
				await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
				context.Response.Close();
			}
		}

		/// <summary>The startup GET goes to the listener at /startup and its JSON reply is parsed.</summary>
		[Fact]
		public void StartupInfo_IsFetchedThroughBackendUrl()
		{
			_body = "{\"minVersion\":\"2.1.0\",\"maintenance\":false}";
			var ws = new WebServiceGetStartupInfo();
			Loop.Run(ws);

			Assert.False(ws.hasFailed);
			Assert.Equal(new[] { "GET /startup   " }, _received);
			Dictionary<string, object> dic = ws.GetResultAsDic();
			Assert.Equal("2.1.0", DicTools.GetValueString(dic, "minVersion"));
			Assert.Equal(_body, Encoding.UTF8.GetString(ws.responseAsBytes));
		}

		/// <summary>A refused sign-in: the JSON POST arrives, the 401 reply gives errorCode, error and the backend's error fields.</summary>
		[Fact]
		public void Login_RejectedGivesStatusAndApiError()
		{
			_status = 401;
			_body = "{\"error\":\"INVALID_CREDENTIALS\",\"message\":\"Wrong password\"}";
			var ws = new WebServiceLogin("ana@school.example", "secret");
			Loop.Run(ws);

			Assert.Equal(new[] { "POST /login application/json  {\"identifier\":\"ana@school.example\",\"password\":\"secret\"}" }, _received);
			Assert.True(ws.hasFailed);
			Assert.Equal(401, ws.errorCode);
			Assert.Equal("HTTP/1.1 401 Unauthorized", ws.error);
			Assert.Equal(_body, ws.errorExplicit);
			Assert.Equal("INVALID_CREDENTIALS", ws.apiError);
			Assert.Equal("Wrong password", ws.apiMessage);
		}

		/// <summary>No server at the address: a connection error with no HTTP status.</summary>
		[Fact]
		public void Request_WithNoServerIsAConnectionError()
		{
			_listener.Close();
			var ws = new WebServiceGetStartupInfo();
			Loop.Run(ws);

			Assert.True(ws.hasFailed);
			Assert.Equal(0, ws.errorCode);
			Assert.Equal("Cannot connect to destination host", ws.error);
			Assert.Null(ws.apiError);
		}
	}
}
