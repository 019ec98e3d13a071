/*
 * Stores a synthesis for a session with a POST to that session's syntheses path. It maps the
 * synthesis object to title, body and structured fields, plus an optional period label.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReflectiveSynthesisCreate : WebServiceApiReflectiveBase
    {
        public const string KEY_TITLE = "title";
        public const string KEY_BODY = "body";
        public const string KEY_PERIOD_LABEL = "period_label";
        public const string KEY_STRUCTURED = "structured";

        public WebServiceApiReflectiveSynthesisCreate(string token, int sessionId, App.Reflective.ReflectiveSynthesis synthesis) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/sessions/{0}/syntheses", sessionId);

            // A null synthesis still yields a body with an empty title, an empty body and a null
            // structured value, so all three keys are always present. A null title or body on a
            // non-null synthesis also becomes an empty string.
            var body = new Dictionary<string, object>
            {
                { KEY_TITLE, synthesis != null ? synthesis.title ?? string.Empty : string.Empty },
                { KEY_BODY, synthesis != null ? synthesis.body ?? string.Empty : string.Empty },
                { KEY_STRUCTURED, synthesis != null ? synthesis.BuildStructuredDict() : null }
            };

            if (synthesis != null && !string.IsNullOrEmpty(synthesis.periodLabel))
            {
                body[KEY_PERIOD_LABEL] = synthesis.periodLabel;
            }

            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
