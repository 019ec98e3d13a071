using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// Endpoints consentement wellness côté client.
	///
	/// Base path : URL de l'API + <c>/wellness</c>.
	/// </summary>
	public class WebServiceApiWellnessBase : WebServiceApiBase
	{
		/// <summary>
		/// Appends "/wellness" for the consent routes, which add "/consent".
		/// </summary>
		public WebServiceApiWellnessBase(string token) : base(token)
		{
			URL += "/wellness";
		}
	}

    // Read/PUT wellness config.
    // - GET criteria catalog: { success, data: { criteria: [ { criterion, definition, created_at } ] } }
    public class WebServiceApiCriteriaCatalog : WebServiceApiWellnessBase
    {
        /// <summary>
        /// Read-only list of the criteria that garden settings refer to.
        /// </summary>
        public WebServiceApiCriteriaCatalog(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/criteria";
        }
    }

    // - GET garden settings: { success, data: { [criterion]: 0.50, ... , updated_at } }
    public class WebServiceApiGardenSettingsGet : WebServiceApiWellnessBase
    {
        public WebServiceApiGardenSettingsGet(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/garden/settings";
        }
    }

    // - PUT garden settings: body { [criterion]: 0.0–1.0 } -> { success, data: { updated_at } }
    public class WebServiceApiGardenSettingsPut : WebServiceApiWellnessBase
    {
        /// <summary>
        /// A null body is sent as "{}", never as an empty request.
        /// </summary>
        public WebServiceApiGardenSettingsPut(string token, Dictionary<string, object> body)
            : base(token)
        {
            _requestType = RequestType.PUT;
            URL += "/garden/settings";
            _requestPostData = JSON.Serialize(body ?? new Dictionary<string, object>());
        }
    }

    // - GET garden state: global scores per criterion + radar fields
    public class WebServiceApiGardenState : WebServiceApiWellnessBase
    {
        /// <summary>
        /// Read-only. The response shape is defined by the server.
        /// </summary>
        public WebServiceApiGardenState(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/garden/state";
        }
    }
}
