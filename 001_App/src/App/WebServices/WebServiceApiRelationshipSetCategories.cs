/*
 * Sends the category ids for one relationship with a PATCH to /relationships/{id}. The body holds
 * the whole list.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipSetCategories : WebServiceApiRelationshipsBase
    {
        public const string KEY_CATEGORY_IDS = "category_ids";

        public WebServiceApiRelationshipSetCategories(string token, int relationshipId, List<int> categoryIds)
            : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += string.Format("/{0}", relationshipId);
            // The ints are copied into a List<object> before serializing. A null categoryIds gives
            // an empty list, so category_ids is always present and never null.
            var idsArr = new List<object>();
            if (categoryIds != null)
            {
                foreach (var id in categoryIds)
                    idsArr.Add(id);
            }
            var body = new Dictionary<string, object>
            {
                { KEY_CATEGORY_IDS, idsArr }
            };
            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
