/*
 * Runs one HTTP request against the API as a Unity coroutine and keeps its outcome for the caller
 * to read. Subclass constructors set the method, URL, body and options; Run clears earlier results
 * and dispatches by RequestType to a GET, JSON body, form or DELETE routine, each of which fills
 * either the response or the error fields. On a 401 with a token, unless a subclass opts out, Run
 * asks the auth manager for a fresh access token and replays the request once. The Get* helpers
 * then parse the stored response text as JSON.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine;
using UnityEngine.Networking;

namespace App.WebServices
{
	public class WebServiceBase
	{
		/// <summary>
		/// Root that URL starts from; subclass constructors append route segments to it.
		/// </summary>
		public const string URL_BASE = "https://api.service.example";

		/// <summary>
		/// Request in flight; each routine disposes it at the end of its using block, and
		/// TryParseJsonError reads its headers while still inside that block.
		/// </summary>
		protected UnityWebRequest _request;

		/// <summary>
		/// Chooses the routine in DispatchEnum and, within the JSON body routine, the HTTP verb.
		/// </summary>
		protected RequestType _requestType;
		/// <summary>
		/// JSON text for POST, PATCH and PUT; null or empty is sent as an empty string body.
		/// </summary>
		protected string _requestPostData;
		/// <summary>
		/// Form sent by POST_FORM and PUT_FORM when _requestRawBody is null.
		/// </summary>
		protected WWWForm _requestPostFormData;
		/// <summary>Corps brut POST (ex. FormData construit côté client) — prioritaire sur <see cref="_requestPostFormData"/>.</summary>
		protected byte[] _requestRawBody;
		/// <summary>
		/// Content type put on the raw upload handler; when empty it is left unset.
		/// </summary>
		protected string _requestRawContentType;

		/// <summary>
		/// Set only by the routines' failure branches and cleared by Run before each dispatch.
		/// </summary>
		protected bool _hasFailed;
		/// <summary>
		/// Response text on success; after a failure it stays null because Run clears it first and
		/// failure branches never set it.
		/// </summary>
		protected string _response;

		/// <summary>
		/// Raw response bytes, filled only by the GET routine.
		/// </summary>
		protected byte[] _responseAsBytes;
		/// <summary>
		/// Transport-level error message from UnityWebRequest.
		/// </summary>
		protected string _error;
		/// <summary>
		/// Body text of the failed response, which TryParseJsonError reads for the backend error
		/// and message fields.
		/// </summary>
		protected string _errorExplicit;
		/// <summary>
		/// HTTP status of the failed response (of a successful POST, PATCH or PUT too); 0 when none
		/// was received, such as a timeout or DNS failure.
		/// </summary>
		protected int _errorCode;
		/// <summary>Champ JSON <c>error</c> du backend (ex. TOKEN_EXPIRED, INVALID_CREDENTIALS).</summary>
		protected string _apiError;
		/// <summary>Champ JSON <c>message</c> du backend.</summary>
		protected string _apiMessage;

		/// <summary>
		/// Sent as a Bearer Authorization header when non-empty; Run swaps in the refreshed access
		/// token before a replay.
		/// </summary>
		protected string _token;

		/// <summary>
		/// Read-only views of the outcome; read them only after the Run coroutine has finished,
		/// since Run resets them at its start.
		/// </summary>
		public bool hasFailed
		{
			get { return _hasFailed; }
		}

		public string error
		{
			get { return _error; }
		}
		public string errorExplicit
		{
			get { return _errorExplicit; }
		}

		public int errorCode
		{
			get { return _errorCode; }
		}

		public string apiError
		{
			get { return _apiError; }
		}

		public string apiMessage
		{
			get { return _apiMessage; }
		}

		public string response
		{
			get { return _response; }
		}

		public byte[] responseAsBytes
		{
			get { return _responseAsBytes; }
		}

		/// <summary>
		/// Public and mutable: subclass constructors extend it with path segments or a query
		/// string, starting from URL_BASE.
		/// </summary>
		public string URL = URL_BASE;

		/// <summary>
		/// Page number set by Run; the GET routine adds it as a page query parameter when above
		/// zero.
		/// </summary>
		protected int _numPage;
		
		/// <summary>
		/// Applied as the request timeout only when positive; zero or less leaves the request's own
		/// timeout untouched.
		/// </summary>
		protected int _timeoutSeconds = 30;
		/// <summary>
		/// Set by subclasses whose 401 must not trigger a token refresh and replay.
		/// </summary>
		protected bool _skipRefreshOn401;

		/// <summary>
		/// For requests that need no token; _token stays null, which also keeps the refresh-on-401
		/// path off.
		/// </summary>
		public WebServiceBase()
		{
		}

		public WebServiceBase(string token)
		{
			_token = token;
		}

		/// <summary>
		/// Yield this from a coroutine and read the result properties afterwards. Every result
		/// field is reset first so a reused instance does not report the previous call's outcome.
		/// </summary>
		public IEnumerator Run(int numPage = 0)
		{
            _hasFailed = false;
            _error = null;
            _errorExplicit = null;
            _errorCode = 0;
            _apiError = null;
            _apiMessage = null;
            _response = null;
            _responseAsBytes = null;

            _numPage = numPage;

            // Yielding the nested IEnumerator runs the chosen routine to completion before the 401
            // check below reads its result.
            yield return DispatchEnum();

            // Refresh-on-401 réactif pour toutes les routes authentifiées.
            if (_hasFailed && _errorCode == 401 && !_skipRefreshOn401 && !string.IsNullOrEmpty(_token))
            {
                // The auth manager is reached through the app singleton; if either is missing, the
                // 401 failure is left as the result.
                var authMgr = App.Managers.AppManager.instance != null
                    ? App.Managers.AppManager.instance.authManager
                    : null;
                if (authMgr != null)
                {
                    bool refreshed = false;
                    // The callback reports whether a fresh token was obtained; when it is false
                    // the first failure stays recorded.
                    yield return authMgr.EnsureFreshAccessTokenEnum(ok => refreshed = ok);
                    if (refreshed)
                    {
                        // Rejoue la requête avec le nouveau token.
                        _token = authMgr.accessToken;
                        // Only these error fields are cleared for the replay; _errorExplicit keeps
                        // the first attempt's body unless the replay overwrites it by failing too.
                        _hasFailed = false;
                        _error = null;
                        _errorCode = 0;
                        _apiError = null;
                        _apiMessage = null;
                        // The replay happens once; a second 401 is left as the final result with
                        // no further refresh.
                        yield return DispatchEnum();
                    }
                }
            }
		}

		/// <summary>
		/// Maps each RequestType to one of four routines: PATCH and PUT share the JSON body routine
		/// with POST, and PUT_FORM shares the form routine with POST_FORM.
		/// </summary>
		private IEnumerator DispatchEnum()
		{
			switch (_requestType)
			{
				case RequestType.GET:
				{
					yield return RunGetRequest();
					break;
				}
				case RequestType.POST:
				case RequestType.PATCH:
				case RequestType.PUT:
				{
					yield return RunPostRequest();
					break;
				}
				case RequestType.POST_FORM:
				case RequestType.PUT_FORM:
				{
					yield return RunPostFormRequest();
					break;
				}
				case RequestType.DELETE:
				{
					yield return RunDeleteRequest();
					break;
				}
			}
		}

		/// <summary>
		/// Désérialise la réponse JSON ; retourne null si la racine n'est pas une liste (ex. objet).
		/// </summary>
		public List<object> GetResultAsList()
		{
			return ExternalTools.Common.Tools.JSON.Deserialize(response) as List<object>;
		}

		/// <summary>
		/// Liste des membres Hydra sous la clé <c>hydra:member</c> (API Platform).
		/// </summary>
		public List<object> GetResultAsHydraList()
		{
			// The cast leaves root null when the response root is not a JSON object, and that null
			// is passed on to GetValueList as is.
			Dictionary<string, object> root = ExternalTools.Common.Tools.JSON.Deserialize(response) as Dictionary<string, object>;
			return ExternalTools.Common.Tools.DicTools.GetValueList(root, "hydra:member");
		}

		/// <summary>
		/// Page suivante annoncée par <c>hydra:view.hydra:next</c> (ex. …?page=2), sinon 0.
		/// </summary>
		public int GetNextPage()
		{
			Dictionary<string, object> root = ExternalTools.Common.Tools.JSON.Deserialize(response) as Dictionary<string, object>;
			// Each missing step along hydra:view then hydra:next returns 0, the value meaning
			// there is no further page.
			if (!root.ContainsKey("hydra:view")) return 0;
			Dictionary<string, object> view = ExternalTools.Common.Tools.DicTools.GetValue(root, "hydra:view") as Dictionary<string, object>;
			if (view == null) return 0;
			string next = ExternalTools.Common.Tools.DicTools.GetValueString(view, "hydra:next");
			if (string.IsNullOrEmpty(next)) return 0;

			// Takes the text after the last page=; an index of 0 or less, page= missing or at the
			// very start, returns 0, as does any suffix that is not only an integer, such as
			// page=2&x=1.
			int idx = next.LastIndexOf("page=");
			if (idx <= 0 || !int.TryParse(next.Substring(idx + 5), out int page)) return 0;
			return page;
		}

		public Dictionary<string, object> GetResultAsDic()
		{
			// When the root object has hydra:member, that value is returned only if it is itself
			// an object; a member array makes the cast yield null.
			Dictionary<string, object> dic = ExternalTools.Common.Tools.JSON.Deserialize(response) as Dictionary<string, object>;
			if (dic == null) return null;

			if (dic.ContainsKey("hydra:member")) return ExternalTools.Common.Tools.DicTools.GetValue(dic, "hydra:member") as Dictionary<string, object>;
			return dic;
		}

		private IEnumerator RunGetRequest()
		{
			string myUrl = URL;

			if (_numPage > 0)
			{
				if (myUrl.Contains("?"))
				{
					myUrl = myUrl + "&page=" + _numPage.ToString();
				}
				else
				{
					myUrl = myUrl + "?page=" + _numPage.ToString();
				}
			}

			// The using block disposes the request when the routine ends, so every value taken
			// from it is copied inside the block.
			using (_request = UnityWebRequest.Get(myUrl))
			{
				_request.SetRequestHeader("Content-Type", "application/json");
				if (_timeoutSeconds > 0)
				{
					_request.timeout = _timeoutSeconds;
				}

				if (!string.IsNullOrEmpty(_token)) _request.SetRequestHeader("Authorization", "Bearer " + _token);
				
				var async = _request.SendWebRequest();

				// Polls once per frame until the transfer ends; result is only meaningful once
				// isDone is true.
				while (!async.isDone)
				{
					yield return null;
				}
				
				// Unity reports a 4xx or 5xx status as a protocol error, so those land in the
				// failure branch with responseCode holding the status.
				if (_request.result == UnityWebRequest.Result.Success)
				{
					_responseAsBytes = _request.downloadHandler.data;
					_response = _request.downloadHandler.text;
					LogWsSuccess(_response);
				}
				else
				{
					LogWsFailure(_request.error, _request.downloadHandler.text);
					_hasFailed = true;
					_error = _request.error;
					_errorExplicit = _request.downloadHandler.text;
					_errorCode = (int)_request.responseCode;
					// Called last, once _errorExplicit is set and while _request is still open for
					// its header read.
					TryParseJsonError();
				}
			}
		}
		
		private IEnumerator RunPostRequest()
		{
			// A null body is replaced by an empty string before UnityWebRequest.Put receives it.
			if (string.IsNullOrEmpty(_requestPostData))
				_requestPostData = "";

			LogWsRequest("RunPostRequest", _requestPostData);

			// UnityWebRequest.Put builds an upload of the string body for all three verbs; the
			// method is then switched to POST or PATCH, and left as PUT for PUT.
			using (_request = UnityWebRequest.Put(URL, _requestPostData))
			{
				switch (_requestType)
				{
					case RequestType.POST:
						_request.SetRequestHeader("Content-Type", "application/json");
						_request.method = "POST";
						break;
					case RequestType.PATCH:
						_request.SetRequestHeader("Content-Type", "application/json");
						_request.method = "PATCH";
						break;
					case RequestType.PUT:
						_request.SetRequestHeader("Content-Type", "application/json");
						break;
				}
				if (_timeoutSeconds > 0)
				{
					_request.timeout = _timeoutSeconds;
				}
				if (!string.IsNullOrEmpty(_token)) _request.SetRequestHeader("Authorization", "Bearer " + _token);

				var async = _request.SendWebRequest();

				while (!async.isDone)
				{
					yield return null;
				}

				if (_request.result == UnityWebRequest.Result.Success)
				{
					_response = _request.downloadHandler.text;
					// The status code is kept on success too, so callers can tell 200 from 201;
					// the GET, form and DELETE routines leave it 0 on success.
					_errorCode = (int)_request.responseCode;
					LogWsSuccess(_response);
				}
				else
				{
					LogWsFailure(_request.error, _request.downloadHandler.text);
					_hasFailed = true;
					_error = _request.error;
					_errorExplicit = _request.downloadHandler.text;
					_errorCode = (int)_request.responseCode;
					TryParseJsonError();
				}
			}
		}

		private IEnumerator RunPostFormRequest()
		{
			LogWsRequest("RunPostFormRequest", _requestPostData);

			UnityWebRequest req;
			// A raw body takes precedence over _requestPostFormData; upload and download handlers
			// are built by hand because this constructor creates neither.
			if (_requestRawBody != null)
			{
				req = new UnityWebRequest(URL, "POST");
				req.uploadHandler = new UploadHandlerRaw(_requestRawBody);
				if (!string.IsNullOrEmpty(_requestRawContentType))
					req.uploadHandler.contentType = _requestRawContentType;
				req.downloadHandler = new DownloadHandlerBuffer();
			}
			else
			{
				// UnityWebRequest.Post with a WWWForm sets the form's content type itself, so no
				// Content-Type header is added in this routine.
				req = UnityWebRequest.Post(URL, _requestPostFormData);
			}

			using (_request = req)
			{
				if (_timeoutSeconds > 0)
				{
					_request.timeout = _timeoutSeconds;
				}

				if (!string.IsNullOrEmpty(_token)) _request.SetRequestHeader("Authorization", "Bearer " + _token);

				// PUT_FORM reuses the request built for POST and only switches the verb.
				if (_requestType == RequestType.PUT_FORM)
				{
					_request.method = "PUT";
				}

				var async = _request.SendWebRequest();

				while (!async.isDone)
				{
					yield return null;
				}

				if (_request.result == UnityWebRequest.Result.Success)
				{
					_response = _request.downloadHandler.text;
					LogWsSuccess(_response);
				}
				else
				{
					LogWsFailure(_request.error, _request.downloadHandler.text);
					_hasFailed = true;
					_error = _request.error;
					_errorExplicit = _request.downloadHandler.text;
					_errorCode = (int)_request.responseCode;
					TryParseJsonError();
				}
			}
		}
		
		private IEnumerator RunDeleteRequest()
		{
			using (_request = UnityWebRequest.Delete(URL))
			{
				// UnityWebRequest.Delete creates no download handler, so one is attached to read
				// the response body on success and on failure.
				_request.SetRequestHeader("accept", "*/*");
				_request.downloadHandler = new DownloadHandlerBuffer();
				if (_timeoutSeconds > 0)
				{
					_request.timeout = _timeoutSeconds;
				}
				if (!string.IsNullOrEmpty(_token)) _request.SetRequestHeader("Authorization","Bearer " + _token);
				var async = _request.SendWebRequest();

				while (!async.isDone)
				{
					yield return null;
				}
				
				if (_request.result == UnityWebRequest.Result.Success)
				{
					_response = _request.downloadHandler.text;
					LogWsSuccess(_response);
				}
				else
				{
					LogWsFailure(_request.error, _request.downloadHandler.text);
					_hasFailed = true;
					_error = _request.error;
					_errorExplicit = _request.downloadHandler.text;
					_errorCode = (int)_request.responseCode;
					TryParseJsonError();
				}
			}
		}

		private void LogWsRequest(string method, string body)
		{
		}

		private void LogWsSuccess(string body)
		{
		}

		private void LogWsFailure(string requestError, string responseBody)
		{
		}

		/// <summary>
		/// Needs _request still open, so the routines call it inside their using blocks; a body
		/// whose root is not an object, or that fails to parse, leaves both fields null.
		/// </summary>
		private void TryParseJsonError()
		{
			if (string.IsNullOrEmpty(_errorExplicit))
				return;

			// Seules les réponses annoncées en JSON sont analysées.
			string contentType = _request != null ? _request.GetResponseHeader("Content-Type") : null;
			if (string.IsNullOrEmpty(contentType)
				|| contentType.IndexOf("json", System.StringComparison.OrdinalIgnoreCase) < 0)
				return;

			try
			{
				var dic = ExternalTools.Common.Tools.JSON.Deserialize(_errorExplicit) as Dictionary<string, object>;
				if (dic == null) return;

				_apiError = ExternalTools.Common.Tools.DicTools.GetValueString(dic, "error");
				_apiMessage = ExternalTools.Common.Tools.DicTools.GetValueString(dic, "message");
			}
			catch
			{
			}
		}

		/// <summary>
		/// POST_FORM and PUT_FORM send _requestPostFormData or _requestRawBody; POST, PATCH and PUT
		/// send the JSON string in _requestPostData.
		/// </summary>
		public enum RequestType
		{
			GET,
			POST,
			POST_FORM,
			PATCH,
			PUT,
			PUT_FORM,
			DELETE
		}
	}
}
