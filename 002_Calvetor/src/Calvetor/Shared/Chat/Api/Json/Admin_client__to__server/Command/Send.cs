using System.Text.Json.Serialization;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Encryption;

namespace Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command
{
    /// <summary>
    /// Body the admin client posts to the server; the three flags select which admin action the
    /// server performs.
    /// </summary>
    public sealed class Send
    {
        public Guid Admin__guid { get; set; }

        // optional field, toden default to false when not present in the response json string. 
        public bool Flag__create__conversation_pair { get; set; } = false;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__get__conversation_list { get; set; } = false;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__delete__conversation { get; set; } = false;

        /// <summary>
        /// Target of the delete action; left as Guid.Empty when the action does not name a
        /// conversation.
        /// </summary>
        public Guid Conversation_guid { get; set; }
    }
}
