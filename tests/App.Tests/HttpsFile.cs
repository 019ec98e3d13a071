using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace App.Tests
{
	/// <summary>
	/// Text files served over https on 127.0.0.1 (an outside calendar the server fetches). Its certificate is made
	/// for the test run and is the run's only trusted root: SSL_CERT_FILE names it, set when the test assembly loads,
	/// before any TLS connection (the .NET runtime reads it once, on Linux).
	/// </summary>
	public sealed class HttpsFile : IDisposable
	{
		static X509Certificate2 s_cert;

		[ModuleInitializer]
		internal static void TrustARunCertificate()
		{
			using RSA key = RSA.Create(2048);
			var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var names = new SubjectAlternativeNameBuilder();
			names.AddIpAddress(IPAddress.Loopback);
			request.CertificateExtensions.Add(names.Build());
			using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
			s_cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
			string file = Path.Combine(Path.GetTempPath(), "app-tests-ca-" + Guid.NewGuid().ToString("N") + ".pem");
			File.WriteAllText(file, cert.ExportCertificatePem());
			// The runtime reads it from the process environment (getenv), which Environment.SetEnvironmentVariable
			// leaves as it is on Linux.
			setenv("SSL_CERT_FILE", file, 1);
		}

		[DllImport("libc")]
		static extern int setenv(string name, string value, int overwrite);

		readonly WebApplication _app;

		/// <summary>The server's https address ("https://127.0.0.1:port").</summary>
		public readonly string Url;

		public HttpsFile(string mime, params (string path, string text)[] files)
		{
			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(s_cert)));
			_app = builder.Build();
			foreach (var (path, text) in files) _app.MapGet(path, c => { c.Response.ContentType = mime; return c.Response.WriteAsync(text); });
			Task.Run(() => _app.StartAsync()).Wait();
			Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		}

		public void Dispose() => Task.Run(() => _app.StopAsync()).Wait();
	}
}
