// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest with its download/upload handlers, WWWForm and the
// texture/multimedia helpers. The request keeps what the code sets; the transport (HttpClient, off the main thread;
// file:// URLs read from disk) finishes it on the main thread through UnityWebRequest.Finish, which fills the reply,
// feeds the download handler and completes the async operation. With the setting BACKEND_URL (environment variable,
// e.g. http://127.0.0.1:5080), a request to any *.example host goes to that address, path and query kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
	}

	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

		public const string kHttpVerbGET = "GET";
		public const string kHttpVerbPOST = "POST";
		public const string kHttpVerbPUT = "PUT";
		public const string kHttpVerbDELETE = "DELETE";

		internal readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> m_ResponseHeaders;
		UnityWebRequestAsyncOperation m_Operation;
		bool m_Aborted, m_Disposed;
		internal CancellationTokenSource m_Cancel;
		internal volatile float m_DownloadProgress;

		public UnityWebRequest() { method = kHttpVerbGET; }
		public UnityWebRequest(string url) : this() { this.url = url; }
		public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
		public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

		public string url { get; set; }
		public string method { get; set; }
		public int timeout { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public UploadHandler uploadHandler { get; set; }
		public bool disposeDownloadHandlerOnDispose { get; set; } = true;
		public bool disposeUploadHandlerOnDispose { get; set; } = true;

		public Result result { get; private set; } = Result.InProgress;
		public string error { get; private set; }
		public long responseCode { get; private set; }
		public bool isDone { get; private set; }
		public bool isModifiable => m_Operation == null;
		public float downloadProgress => isDone ? 1f : m_Operation == null ? -1f : m_DownloadProgress;

		public void SetRequestHeader(string name, string value)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
			if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
			if (!isModifiable) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
			m_RequestHeaders[name] = value;
		}
		public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;

		/// Hands the request to the transport (HttpTransport.Send unless a test plugs in another).
		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
			m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
			Sending?.Invoke(this);
			return m_Operation;
		}
		internal static Action<UnityWebRequest> Sending = HttpTransport.Send;

		/// Ends the request with the transport's outcome: a reply (status, headers, body) or a connection error.
		internal void Finish(long status, Dictionary<string, string> headers, byte[] body, string connectionError)
		{
			if (isDone) return;
			m_Cancel?.Dispose();
			responseCode = status;
			m_ResponseHeaders = headers != null ? new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase) : null;
			if (connectionError != null) { result = Result.ConnectionError; error = connectionError; }
			else
			{
				string dhError = downloadHandler?.Receive(body ?? new byte[0], GetResponseHeader("Content-Type"));
				if (status >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + status + " " + ReasonPhrase(status); }
				else if (dhError != null) { result = Result.DataProcessingError; error = dhError; }
				else result = Result.Success;
			}
			isDone = true;
			m_Operation?.Complete();
		}
		static string ReasonPhrase(long status)
		{
			if (!Enum.IsDefined(typeof(HttpStatusCode), (int)status)) return "Unknown HTTP Error";
			string s = ((HttpStatusCode)status).ToString();
			return string.Concat(s.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
		}
		public void Abort()
		{
			if (isDone || m_Aborted) return;
			m_Aborted = true;
			m_Cancel?.Cancel();
			downloadHandler?.Aborted();
			result = Result.ConnectionError; error = "Request aborted"; isDone = true;
			m_Operation?.Complete();
		}
		internal bool IsAborted => m_Aborted;
		public void Dispose()
		{
			if (m_Disposed) return;
			m_Disposed = true;
			if (!isDone && m_Operation != null) Abort();
			if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
			if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
		}

		public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);
		/// <summary>
		/// The encoding argument is ignored, so text is always escaped as UTF-8, whereas Unity
		/// escapes with the encoding it is given.
		/// </summary>
		public static string EscapeURL(string s, Encoding e) => s == null ? null : s.Length == 0 ? "" : WebUtility.UrlEncode(s);

		public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
		public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
		public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
		public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
		public static UnityWebRequest Post(string uri, WWWForm formData)
		{
			byte[] data = formData?.data;
			var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), data == null || data.Length == 0 ? null : new UploadHandlerRaw(data));
			if (formData != null) foreach (var h in formData.headers) r.SetRequestHeader(h.Key, h.Value);
			return r;
		}
	}

	/// Sends a request with HttpClient off the main thread (a file:// URL is read from disk) and posts its outcome to
	/// the main thread; errors read as Unity words them.
	static class HttpTransport
	{
		static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

		/// The URL to call: a *.example host goes to BACKEND_URL when it is set, path and query kept.
		internal static string Resolve(string url)
		{
			string backend = Environment.GetEnvironmentVariable("BACKEND_URL");
			if (string.IsNullOrEmpty(backend) || !Uri.TryCreate(url, UriKind.Absolute, out Uri u) || !u.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase)) return url;
			return backend.TrimEnd('/') + u.PathAndQuery;
		}

		internal static void Send(UnityWebRequest r)
		{
			var cts = r.m_Cancel = new CancellationTokenSource();
			if (r.timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(r.timeout));
			string url = Resolve(r.url), method = r.method, contentType = r.uploadHandler?.contentType ?? "application/octet-stream";
			byte[] upload = r.uploadHandler?.data;
			var headers = r.m_RequestHeaders.ToList();
			Task.Run(async () =>
			{
				long status = 0; var replyHeaders = new Dictionary<string, string>(); byte[] body = null; string error = null;
				try
				{
					if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) body = await File.ReadAllBytesAsync(new Uri(url).LocalPath, cts.Token);
					else
					{
						using var msg = new HttpRequestMessage(new HttpMethod(method), url);
						if (upload != null) { msg.Content = new ByteArrayContent(upload); msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType); }
						foreach (var h in headers)
							if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null) { msg.Content.Headers.Remove(h.Key); msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
						using HttpResponseMessage resp = await s_Client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
						status = (long)resp.StatusCode;
						foreach (var h in resp.Headers.Concat(resp.Content.Headers)) replyHeaders[h.Key] = string.Join(", ", h.Value);
						long total = resp.Content.Headers.ContentLength ?? -1;
						using Stream s = await resp.Content.ReadAsStreamAsync(cts.Token);
						var ms = new MemoryStream(); var buf = new byte[81920]; int n;
						while ((n = await s.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0) { ms.Write(buf, 0, n); if (total > 0) r.m_DownloadProgress = (float)ms.Length / total; }
						body = ms.ToArray();
					}
				}
				catch (Exception e)
				{
					status = 0;
					error = cts.IsCancellationRequested ? "Request timeout"
						: e is UriFormatException || e is InvalidOperationException ? "Malformed URL"
						: (e as HttpRequestException)?.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host"
						: (e as HttpRequestException)?.HttpRequestError == HttpRequestError.SecureConnectionError ? "Unable to complete SSL connection"
						: "Cannot connect to destination host";
				}
				EngineLoop.Post(() => r.Finish(status, replyHeaders, body, error));
			});
		}
	}

	public class DownloadHandler : IDisposable
	{
		protected byte[] m_Data;
		public bool isDone { get; private set; }
		public string error { get; protected set; }
		public byte[] data => GetData();
		public string text => GetText();
		protected virtual byte[] GetData() => m_Data;
		protected virtual string GetText() { byte[] d = GetData(); return d == null ? "" : Encoding.UTF8.GetString(d); }
		/// Takes the reply body; returns an error text when the content can't be used.
		internal string Receive(byte[] body, string contentType)
		{
			m_Data = body;
			error = Process(body, contentType);
			isDone = true;
			return error;
		}
		internal virtual string Process(byte[] body, string contentType) => null;
		internal virtual void Aborted() { isDone = true; }
		public virtual void Dispose() { }
	}

	public sealed class DownloadHandlerBuffer : DownloadHandler
	{
		public DownloadHandlerBuffer() { }
	}

	public sealed class DownloadHandlerFile : DownloadHandler
	{
		readonly string m_Path;
		public bool removeFileOnAbort { get; set; }
		public DownloadHandlerFile(string path) { m_Path = path; }
		protected override byte[] GetData() => null;
		protected override string GetText() => "";
		internal override string Process(byte[] body, string contentType)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_Path)));
			File.WriteAllBytes(m_Path, body);
			m_Data = null;
			return null;
		}
		internal override void Aborted() { base.Aborted(); if (removeFileOnAbort && File.Exists(m_Path)) File.Delete(m_Path); }
	}

	public sealed class DownloadHandlerTexture : DownloadHandler
	{
		readonly bool m_Readable;
		Texture2D m_Texture;
		public DownloadHandlerTexture(bool readable) { m_Readable = readable; }
		public Texture2D texture => m_Texture;
		internal override string Process(byte[] body, string contentType)
		{
			var t = new Texture2D(2, 2);
			if (!t.LoadImage(body, !m_Readable)) return "Failed to decode texture";
			m_Texture = t;
			return null;
		}
		/// <summary>
		/// This gives null when the request uses another handler and never checks the request's
		/// outcome, whereas Unity throws for a request that is unfinished, unsuccessful or uses
		/// another handler type.
		/// </summary>
		public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
	}

	/// Decodes WAV; an MP3 gives a silent clip of the stream's length (no MPEG decoder here).
	public sealed class DownloadHandlerAudioClip : DownloadHandler
	{
		readonly string m_Url;
		readonly AudioType m_Type;
		AudioClip m_Clip;
		public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Url = url; m_Type = audioType; }
		public AudioClip audioClip => m_Clip;
		internal override string Process(byte[] body, string contentType)
		{
			string name = Path.GetFileNameWithoutExtension(m_Url ?? "");
			if (m_Type == AudioType.WAV || (m_Type == AudioType.UNKNOWN && body.Length > 12 && Encoding.ASCII.GetString(body, 0, 4) == "RIFF"))
				m_Clip = AudioClip.FromWav(name, body);
			else if (m_Type == AudioType.MPEG || m_Type == AudioType.UNKNOWN)
				m_Clip = Mp3.SilentClip(name, body);
			return m_Clip == null ? "Failed to decode audio clip" : null;
		}
		/// <summary>
		/// Like the texture helper, this gives null for another handler and skips the outcome check
		/// that makes Unity throw on an unfinished or unsuccessful request.
		/// </summary>
		public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
	}

	/// Walks MPEG audio frame headers to measure a stream (sample rate, channels, sample count).
	static class Mp3
	{
		static readonly int[] s_Rates = { 44100, 48000, 32000 };
		internal static AudioClip SilentClip(string name, byte[] b)
		{
			int pos = 0, samples = 0, rate = 0, channels = 1;
			if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3') pos = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
			while (pos + 4 <= b.Length)
			{
				if (b[pos] != 0xFF || (b[pos + 1] & 0xE0) != 0xE0) { pos++; continue; }
				int ver = (b[pos + 1] >> 3) & 3, layer = (b[pos + 1] >> 1) & 3, brIdx = b[pos + 2] >> 4, srIdx = (b[pos + 2] >> 2) & 3, pad = (b[pos + 2] >> 1) & 1;
				if (ver == 1 || layer != 1 || brIdx == 0 || brIdx == 15 || srIdx == 3) { pos++; continue; }
				bool v1 = ver == 3;
				int[] brs = v1 ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 } : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
				int sr = s_Rates[srIdx] >> (ver == 3 ? 0 : ver == 2 ? 1 : 2), spf = v1 ? 1152 : 576;
				int len = spf / 8 * brs[brIdx] * 1000 / sr + pad;
				if (len <= 4) { pos++; continue; }
				rate = sr; channels = (b[pos + 3] >> 6) == 3 ? 1 : 2; samples += spf; pos += len;
			}
			return samples > 0 ? AudioClip.Create(name, samples, channels, rate, false) : null;
		}
	}

	public class UploadHandler : IDisposable
	{
		protected byte[] m_Data;
		public byte[] data => m_Data;
		public string contentType { get; set; }
		public virtual void Dispose() { }
	}

	public sealed class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw(byte[] data) { m_Data = data; }
	}

	public sealed class UploadHandlerFile : UploadHandler
	{
		public UploadHandlerFile(string filePath) { m_Data = File.ReadAllBytes(filePath); }
	}

	public static class UnityWebRequestTexture
	{
		public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
		public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
	}

	public static class UnityWebRequestMultimedia
	{
		public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
	}
}

namespace UnityEngine
{
	/// Form fields for a POST: url-encoded, or multipart/form-data once binary data is added.
	public class WWWForm
	{
		readonly List<(string name, byte[] data, string fileName, string mime)> m_Fields = new List<(string, byte[], string, string)>();
		readonly string m_Boundary = "----UnityFormBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
		bool m_Multipart;
		public WWWForm() { }
		public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
		public void AddField(string fieldName, string value, Encoding e) => m_Fields.Add((fieldName, e.GetBytes(value ?? ""), null, null));
		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
		{
			m_Multipart = true;
			m_Fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
		}
		public Dictionary<string, string> headers => new Dictionary<string, string>
		{
			{ "Content-Type", m_Multipart ? "multipart/form-data; boundary=\"" + m_Boundary + "\"" : "application/x-www-form-urlencoded" }
		};
		public byte[] data
		{
			get
			{
				if (!m_Multipart)
					return Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => WebUtility.UrlEncode(f.name) + "=" + WebUtility.UrlEncode(Encoding.UTF8.GetString(f.data)))));
				using (var ms = new MemoryStream())
				{
					void W(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
					foreach (var f in m_Fields)
					{
						W("--" + m_Boundary + "\r\n");
						if (f.fileName == null) W("Content-Type: text/plain; charset=\"utf-8\"\r\nContent-disposition: form-data; name=\"" + f.name + "\"\r\n\r\n");
						else W("Content-Type: " + f.mime + "\r\nContent-disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\n\r\n");
						ms.Write(f.data, 0, f.data.Length);
						W("\r\n");
					}
					W("--" + m_Boundary + "--\r\n");
					return ms.ToArray();
				}
			}
		}
	}
}
