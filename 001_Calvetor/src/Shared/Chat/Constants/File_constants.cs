/*
 * Holds one shared file extension constant, named for conversation configs.
 */
namespace Calvetor.Shared.Chat.Constants;

public static class File_constants
{
	public const string Conversation_config__extension = ".scon";
}
