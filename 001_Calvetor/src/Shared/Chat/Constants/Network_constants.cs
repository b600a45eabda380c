/*
 * Fixed network numbers. Server__port is the public onion service port that the installer's torrc
 * maps.
 */
namespace Calvetor.Shared.Chat.Constants;

public static class Network_constants
{
	public const int Server__port = 65191;

	public const int Max__transport_chunk__bytes = 256 * 1024; // 256 KB
	public const int Max__transport_chunk__retry_count = 3;
	public const int Transport__session__timeout_minutes = 5;
}
