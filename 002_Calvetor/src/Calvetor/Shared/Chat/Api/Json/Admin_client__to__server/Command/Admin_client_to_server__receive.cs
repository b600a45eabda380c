using System.Text.Json.Serialization;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Encryption;

namespace Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command
{
    /// <summary>
    /// Server reply to an admin command; every flag stays false unless the server sets it in the
    /// JSON.
    /// </summary>
    public sealed class Receive
    {
        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__success { get; set; } = false;

        public string Message_to_admin { get; set; } = string.Empty;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__conversation_created { get; set; } = false;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__conversation_deleted { get; set; } = false;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__invalid_admin_api_secret { get; set; } = false;

        // optional field, to den default to empty string when not present in the response json string. 
        public string Server__name { get; set; } = string.Empty;

        /// <summary>
        /// Starts as an empty list, so a reply without the field never leaves it null.
        /// </summary>
        public List<Conversation__metadata> Conversation__metadata { get; set; } = new();
    }

    /// <summary>
    /// Per-conversation counters shown to the admin; no message content is carried here.
    /// </summary>
    public sealed class Conversation__metadata
    {
        public Guid Conversation_guid { get; set; }

        public DateTime Conversation__metadata__date__created { get; set; }

        public int Pending_messages__count { get; set; } = 0;
        
        public int Client_A__pending_message_count { get; set; } = 0;

        /// <summary>
        /// Null when client A has not sent anything yet.
        /// </summary>
        public DateTime? Client_A__last_sent__date { get; set; } = null;

        public int Client_B__pending_message_count { get; set; } = 0;

        /// <summary>
        /// Null when client B has not sent anything yet.
        /// </summary>
        public DateTime? Client_B__last_sent__date { get; set; } = null;
    }
}
