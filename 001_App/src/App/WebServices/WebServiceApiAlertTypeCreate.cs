/*
 * Creates an alert type for the current user with a POST whose body has a single label field.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertTypeCreate : WebServiceApiBase
    {
        public const string KEY_LABEL = "label";

        /// <summary>
        /// The label is put in the body unchanged, with no trimming or validation here.
        /// </summary>
        public WebServiceApiAlertTypeCreate(string token, string label) : base(token)
        {
            _requestType = RequestType.POST;
            URL += "/me/alert-types";
            _requestPostData = JSON.Serialize(new Dictionary<string, object>
            {
                { KEY_LABEL, label }
            }, false);
        }
    }
}
