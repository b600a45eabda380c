/*
 * Holds one shared client limit: an image message size cap of 2,097,152 bytes.
 */
namespace Calvetor.Shared.Chat.Constants;

public static class Client_constants
{
	public const int Max__image_message__bytes = 2 * 1024 * 1024; // 2 MB
}
