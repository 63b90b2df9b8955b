/*
 * Groups plain data classes shaped like a chat completion response. Their fields are named after
 * the response's snake_case JSON keys so a serializer can fill them by name.
 */
using System;

namespace Aquifer.BelvoLio.Util
{
    public class OpenAITypes
    {
        [Serializable]
        public class OpenAIResponseChoice
        {
            public ChatMessage message; // or assistant_response https://platform.openai.com/docs/guides/text-generation/chat-completions-api
            public int index;
            public string finish_reason;
        }

        public class OpenAIUsage
        {
            public int prompt_tokens;
            public int completeion_tokens;
            public int total_tokens;
        }

        [Serializable]
        public class OpenAIResponse
        {
            public string id;
            /// <summary>
            /// The @ prefix allows a field named object, matching that JSON key.
            /// </summary>
            public string @object;
            public int created;
            public string model;
            public OpenAIResponseChoice[] choices;
            public OpenAIUsage usage;
        }

        public class ChatMessage
        {
            public string content;
            public string role;
        }
    }
}
