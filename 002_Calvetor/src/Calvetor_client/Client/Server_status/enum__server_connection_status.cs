namespace Calvetor_client.Client.Server_status;

public enum enum__server_connection_status
{
    Checking,
    Online,
    Offline
}
