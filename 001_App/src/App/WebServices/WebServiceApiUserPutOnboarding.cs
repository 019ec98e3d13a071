/*
 * Stores onboarding answers with a PUT on /me/onboarding, built one of three ways: from scales and
 * wishes, from a ready JSON string, or as a minimal skipped record. The structured and skipped
 * forms stamp VERSION into the body. The raw form sends its string untouched, so it carries
 * whatever its caller wrote. The body property exposes the final JSON.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace App.WebServices
{
    public class WebServiceApiUserPutOnboarding : WebServiceApiBase
    {
        /// <summary>
        /// Schema version written into the body by the structured and skipped constructors.
        /// </summary>
        public const int VERSION = 1;

        public string body { get { return _requestPostData; } }

        public WebServiceApiUserPutOnboarding(string token, int scaleMin, int scaleMax,
                                                Dictionary<string, object> scales, List<string> wishes) : base(token)
        {
            _requestType = RequestType.PUT;
            URL += "/me/onboarding";
            // The scale bounds travel beside the scores, for example scale_min 1, scale_max 5 and
            // scales {"mood":4}. The dictionary and list are serialized as given.
            _requestPostData = JSON.Serialize(new Dictionary<string, object>()
            {
                { "version",   VERSION },
                { "scale_min", scaleMin },
                { "scale_max", scaleMax },
                { "scales",    scales },
                { "wishes",    wishes },
            }, false);
        }

        // Corps JSON pré-construit.
        public WebServiceApiUserPutOnboarding(string token, string rawBody) : base(token)
        {
            _requestType     = RequestType.PUT;
            URL             += "/me/onboarding";
            _requestPostData = rawBody;
        }

        // Minimum viable pour marquer l'onboarding comme fait.
        public WebServiceApiUserPutOnboarding(string token) : base(token)
        {
            _requestType     = RequestType.PUT;
            URL             += "/me/onboarding";
            _requestPostData = JSON.Serialize(new Dictionary<string, object>()
            {
                { "version", VERSION },
                { "skipped", true },
            }, false);
        }
    }
}
