using System.Text.Json.Serialization;
using Calvetor.Shared.Chat.Configuration;
using Calvetor.Shared.Chat.Encryption;

namespace Calvetor.Shared.Chat.Api.Json.Chat_client__to__server.Poll
{
	/// <summary>
	/// One encrypted message on the wire: the nonce and ciphertext travel as strings, with no
	/// plaintext alongside them.
	/// </summary>
	public sealed class Message
	{
		public string Nonce { get; set; } = string.Empty;

		public string Ciphertext { get; set; } = string.Empty;
	}

	/// <summary>
	/// Single-conversation poll request that can also carry one outgoing message.
	/// </summary>
	public sealed class Send
	{
		public Guid Api_secret_guid { get; set; }  // guid

		public Guid Conversation_guid { get; set; }  // guid

		public Guid Client_guid { get; set; }  // guid

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__delete__history { get; set; } = false;

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__conversation__has_been_opened { get; set; } = false;

		/// <summary>
		/// No initializer, so this stays null when there is nothing to send.
		/// </summary>
		public Message Message { get; set; }
    }

    /// <summary>
    /// Poll reply; Messages starts empty so a reply without messages never leaves it null.
    /// </summary>
    public sealed class Receive
    {
        public List<Message> Messages { get; set; } = new();

        // optional field, to den default to false when not present in the response json string. 
        public bool Flag__success { get; set; } = false;

        public bool Flag__history__deleted { get; set; } = false;

        public bool Flag__conversation_does_not_exists { get; set; } = false;

        public bool Flag__send_locked { get; set; } = false;

		/// <summary>
		/// Assigning new() on an enum gives its zero value.
		/// </summary>
		public enum__Message_delivery Message_delivery__from_this_client_to_peer { get; set; } = new();

        public bool Flag__peer_online { get; set; } = false;

		/// <summary>
		/// No initializer, so this stays null when the server sends no message to the client.
		/// </summary>
		public Message Message_to_client { get; set; }
    }

	/// <summary>
	/// One conversation's share of a batched request covering several conversations.
	/// </summary>
	public sealed class Send__and__receive__conversation
	{
		public Guid Conversation_guid { get; set; }  // guid

		public Guid Client_guid { get; set; }  // guid

		public List<Message> Messages_to_send { get; set; } = new();

		// optional field, to den default to false when not present in the response json string. 
		public bool Flag__delete__history { get; set; } = false;

		// optional field, to den default to false when not present in the response json string. 
		public bool Flag__conversation__has_been_opened { get; set; } = false;
	}

	/// <summary>
	/// Batched poll: one secret authorizes every listed conversation in a single round trip.
	/// </summary>
	public sealed class Send__and__receive__send
	{
		public Guid Api_secret_guid { get; set; }  // guid

		public List<Send__and__receive__conversation> Conversations { get; set; } = new();

		// optional field, to den default to false when not present in the response json string. 
		public bool Flag__Last_call_was_received_with_success { get; set; } = false;

	}

    /// <summary>
    /// Per-conversation result inside a batched reply, matched back by Conversation_guid.
    /// </summary>
    public sealed class Send__and__receive__conversation_result
    {
        public Guid Conversation_guid { get; set; }  // guid

		public List<Message> Messages { get; set; } = new();

		// optional field, to den default to false when not present in the response json string. 
		public bool Flag__success { get; set; } = false;

		public bool Flag__history__deleted { get; set; } = false;

		public bool Flag__conversation_does_not_exists { get; set; } = false;

		public bool Flag__send_locked { get; set; } = false;

		public enum__Message_delivery Message_delivery__from_this_client_to_peer { get; set; } = new();

		public bool Flag__peer_online { get; set; } = false;

	}

	/// <summary>
	/// Flag__success covers the whole batch; each conversation has its own flag as well.
	/// </summary>
	public sealed class Send__and__receive__receive
	{
		public bool Flag__success { get; set; } = false;

		public List<Send__and__receive__conversation_result> Conversations { get; set; } = new();
	}

    /// <summary>
    /// One piece of a payload split across several requests; the index orders the pieces and
    /// Flag__last_chunk closes the upload.
    /// </summary>
    public sealed class Transport__chunk__send
    {
        public Guid Transport__session_guid { get; set; }

        /// <summary>
        /// Set on the final chunk of the upload.
        /// </summary>
        public bool Flag__last_chunk { get; set; } = false;

        /// <summary>
        /// When set, this request fetches a chunk of a large response instead of uploading one.
        /// </summary>
        public bool Flag__download_response_chunk { get; set; } = false;

        public int Transport__chunk_index { get; set; } = 0;

        public Guid Transport__response_session_guid { get; set; } = Guid.Empty;

        public string Transport__payload_base64 { get; set; } = string.Empty;
    }

    public sealed class Transport__chunk__receive
    {
        public bool Flag__success { get; set; } = false;

        public bool Flag__transport_session_completed { get; set; } = false;

        public bool Flag__transport_session_failed { get; set; } = false;

        /// <summary>
        /// Set when the response is too large for this reply and must be fetched with download
        /// requests.
        /// </summary>
        public bool Flag__response_requires_chunk_download { get; set; } = false;

        public bool Flag__last_chunk { get; set; } = false;

        public Guid Transport__response_session_guid { get; set; } = Guid.Empty;

        public int Transport__chunk_index { get; set; } = 0;

        /// <summary>
        /// Number of download requests needed, index 0 to count minus 1.
        /// </summary>
        public int Transport__response_chunk_count { get; set; } = 0;

        public string Message_to_client { get; set; } = string.Empty;

        public string Transport__response_payload_base64 { get; set; } = string.Empty;
    }

}
