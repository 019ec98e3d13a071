/*
 * Groups the direct-message requests: read receipts, per-conversation mute, the conversation list,
 * posting a message and paging through messages. Each builds its path with string.Format from
 * integer ids. Where a body is needed, each serializes a one-key JSON object named by a public
 * constant.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // POST /conversations/{id}/reads {message_id} — read receipt.
    public class WebServiceApiConversationMarkRead : WebServiceApiBase
    {
        public const string KEY_MESSAGE_ID = "message_id";

        public WebServiceApiConversationMarkRead(string token, int conversationId, int messageId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/conversations/{0}/reads", conversationId);
            // The body is a single message_id; for example, conversation 3 and message 10 give
            // POST /conversations/3/reads with {"message_id":10}.
            _requestPostData = JSON.Serialize(new Dictionary<string, object> { { KEY_MESSAGE_ID, messageId } });
        }
    }

    // PUT /conversations/{id}/mute {muted} — per-participant mute.
    public class WebServiceApiConversationMute : WebServiceApiBase
    {
        public const string KEY_MUTED = "muted";

        public WebServiceApiConversationMute(string token, int conversationId, bool muted) : base(token)
        {
            _requestType = RequestType.PUT;
            URL += string.Format("/conversations/{0}/mute", conversationId);
            // muted is sent as a JSON boolean, so the same PUT both mutes and unmutes.
            _requestPostData = JSON.Serialize(new Dictionary<string, object> { { KEY_MUTED, muted } });
        }
    }

    // GET /conversations — the current user's DM conversations.
    public class WebServiceApiConversationsList : WebServiceApiBase
    {
        public WebServiceApiConversationsList(string token, int limit = 50, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            // limit and offset go straight into the query, so the defaults ask for
            // limit=50&offset=0, and offset 50 asks for the next 50.
            URL += string.Format("/conversations?limit={0}&offset={1}", limit, offset);
        }
    }

    // POST /conversations/{id}/messages {content}
    public class WebServiceApiMessagePost : WebServiceApiBase
    {
        public const string KEY_CONTENT = "content";

        public WebServiceApiMessagePost(string token, int conversationId, string content) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/conversations/{0}/messages", conversationId);
            // A null content is sent as an empty string, so the content key is always present.
            _requestPostData = JSON.Serialize(new Dictionary<string, object> { { KEY_CONTENT, content ?? "" } });
        }
    }

    // GET /conversations/{id}/messages — after_id (incremental) or before_id (history).
    public class WebServiceApiMessagesList : WebServiceApiBase
    {
        public const int PAGE_SIZE = 50;

        /// <summary>
        /// Private, so instances come only from After or Before, which set the query direction.
        /// </summary>
        private WebServiceApiMessagesList(string token, string path) : base(token)
        {
            _requestType = RequestType.GET;
            URL += path;
        }

        /// <summary>
        /// Uses after_id; for example, After(t, 3, 120) requests
        /// /conversations/3/messages?after_id=120&amp;limit=50.
        /// </summary>
        public static WebServiceApiMessagesList After(string token, int conversationId, int afterId, int limit = PAGE_SIZE)
        {
            return new WebServiceApiMessagesList(token, string.Format("/conversations/{0}/messages?after_id={1}&limit={2}", conversationId, afterId, limit));
        }

        /// <summary>
        /// The before_id counterpart of After, with limit also defaulting to PAGE_SIZE (50).
        /// </summary>
        public static WebServiceApiMessagesList Before(string token, int conversationId, int beforeId, int limit = PAGE_SIZE)
        {
            return new WebServiceApiMessagesList(token, string.Format("/conversations/{0}/messages?before_id={1}&limit={2}", conversationId, beforeId, limit));
        }
    }
}
