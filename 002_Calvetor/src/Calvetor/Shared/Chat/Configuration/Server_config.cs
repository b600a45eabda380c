/*
 * Server settings; the name and relay port have defaults, while Onion_address starts empty and
 * Admin__guid starts as Guid.Empty until set or loaded.
 */
using System.Text.Json.Serialization;

namespace Calvetor.Shared.Chat.Configuration
{
	public sealed class Server_config
	{
        // Optional field
		public string Server__name { get; set; } = "My private chat server";

        // Optional field
		public int Server__local_relay_port { get; set; } = 65190;

		public string Onion_address { get; set; } = string.Empty;

		public Guid Admin__guid { get; set; } // guid
	}
}
