/*
 * Message sent to a list of receivers, serialized by Newtonsoft.Json under the lower-case names
 * given in JsonProperty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CloudDataRecoveryService.Models
{
    public class SendListMessagesRequest
    {
        [JsonProperty("sender")]
        public string Sender { get; set; }

        [JsonProperty("receivers")]
        public List<string> Receivers { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        /// <summary>
        /// Getter-only, so every request serializes messageType as 5 and deserialization cannot
        /// change it.
        /// </summary>
        [JsonProperty("messageType")]
        public int MessageType { get { return 5; } }
    }
}
