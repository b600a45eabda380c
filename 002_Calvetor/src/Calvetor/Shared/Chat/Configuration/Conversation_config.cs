/*
 * Settings for one conversation, kept as a plain serializable object; strings start empty and
 * Admin__guid stays null unless it is set.
 */
using System.Text.Json.Serialization;

namespace Calvetor.Shared.Chat.Configuration
{
	public sealed class Conversation_config
	{
		public Guid conversation__guid { get; set; }  // guid

		public Guid conversation__client__guid { get; set; }  // guid

		public string conversation__local_encryption__key { get; set; } = string.Empty;

		public string Peer__nickname { get; set; } = string.Empty;

		public string Server__onion_address { get; set; } = string.Empty; // onion

		public Guid? Admin__guid { get; set; } = null;
	}
}
