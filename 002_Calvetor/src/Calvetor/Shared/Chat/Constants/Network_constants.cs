/*
 * Shared network limits: server port, chunk size, session timeout and chunk retry count.
 */
namespace Calvetor.Shared.Chat.Constants;

public static class Network_constants
{   
    public const int Server__port = 65191;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes per chunk.
    /// </summary>
    public const int Max__transport_chunk__bytes = 256 * 1024;
    public const int Transport__session__timeout_minutes = 5;
    public const int Max__transport_chunk__retry_count = 3;
}
