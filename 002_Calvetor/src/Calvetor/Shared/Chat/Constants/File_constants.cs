/*
 * Defines the file extension used for conversation configuration files.
 */
namespace Calvetor.Shared.Chat.Constants;

public static class File_constants
{
    public const string Conversation_config__extension = ".scon";
}
