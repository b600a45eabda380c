namespace Calvetor_client.Client.Server_status;

public enum enum__conversation_peer_status
{
    Checking,
    Online,
    Offline
}
