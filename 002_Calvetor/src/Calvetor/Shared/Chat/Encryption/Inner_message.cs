/*
 * Plain holder for one message's fields; an unset instance has Guid.Empty as sender, counter 0 and
 * Created_utc at DateTime.MinValue.
 */
using System.Text.Json.Serialization;

namespace Calvetor.Shared.Chat.Encryption
{
    public sealed class Inner_message
    {
        public Message_type Message_type { get; set; }

        public string Message_content { get; set; } = string.Empty;

        public Guid Sender_client_guid { get; set; } = new();

        public long Message_counter { get; set; } = 0;

        public DateTime Created_utc { get; set; } = DateTime.MinValue;
    }
}
