/*
 * Conversation display states; Checking is zero and so the default.
 */
namespace Calvetor_client.Client.Server_status;

public enum enum__conversation_display_status
{
    Checking,
    Server_offline,
    Peer_offline,
    Peer_online
}
