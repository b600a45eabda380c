/*
 * Client-wide settings; Current_conversation__guid starts null, sound starts on, and
 * Client__local_tor__port defaults to 65191.
 */
using System.Text.Json.Serialization;

namespace Calvetor.Shared.Chat.Configuration
{
	public sealed class Main_client_config
	{
		public Guid? Current_conversation__guid { get; set; }

		public bool Flag__sound__on { get; set; } = true;

		public int Client__local_tor__port { get; set; } = 65191;
	}
}
